using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.PatchManagement;

namespace Miletia.Common.Commands.PatchManagement
{
    /// <summary>
    /// Starts a search for Windows updates on the agent; the result comes back over MQTT.
    /// </summary>
    [Serializable]
    [Guid(GUID)]
    public class CheckWindowsUpdatesCommand : Command<CheckWindowsUpdatesModel>
    {
        public const string GUID = "1BD1727F-294F-40AA-8375-DA4BAA995466";

        public override Guid AdapterGuid => new Guid("871C5F38-EEEE-45BE-A165-74B1E3606F74");

        public override Guid ControllerGuid => new Guid("AF172352-A0D1-4740-BA17-B4062A4B9B8F");

        public override Guid CommandGuid => typeof(CheckWindowsUpdatesCommand).GUID;
    }
}
