using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Command;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    /// <summary>
    /// Asks the common adapter to wake the listed devices with a magic packet.
    /// </summary>
    [Serializable]
    [Guid(GUID)]
    public class WakeOnLanCommand : CommandCommon<WakeOnLanModel>
    {
        public const string GUID = "3FE282A6-85AF-47ED-BDBE-ADD199439C8C";
        public override Guid AdapterGuid => typeof(IAdapterCommon).GUID;
        public override Guid ControllerGuid => new Guid("A50CBD4A-C3A4-4A05-88C5-109B89A6873E");
        public override Guid CommandGuid => typeof(WakeOnLanCommand).GUID;
        /// <summary>True when the publisher added this command itself (wake-up before a task).</summary>
        public bool AddedByPublisher { get; set; }
    }
}
