using System;
using System.Runtime.InteropServices;
using Miletia.Common.Adapter;
using Miletia.Common.Command;
using Miletia.Common.Models.Common;

namespace Miletia.Common.Commands.Common
{
    /// <summary>
    /// Sent by the manager to change the agent's communication settings (pulse frequency).
    /// </summary>
    [Serializable]
    [Guid(GUID)]
    public class SettingsCommand : CommandCommon<SettingsModel>
    {
        public const string GUID = "0A1F01B7-817A-42C9-9031-8B364A314779";
        public override Guid AdapterGuid => typeof(IAdapterCommon).GUID;
        public override Guid ControllerGuid => new Guid("41126C2E-922A-4ED6-AC7D-B6BB08ED77DB");
        public override Guid CommandGuid => typeof(SettingsCommand).GUID;
    }
}
