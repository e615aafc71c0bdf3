/*
 * Declares the command whose result is a list of MonitorCpuModel entries. It differs from
 * MonitorRamCommand and MonitorTempCommand only in its identifier and element type.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models;
using Miletia.Common.Models.Monitor;

namespace Miletia.Common.Commands.Monitor
{
    [Serializable]
    [Guid(GUID)]
    public class MonitorCpuCommand : Command<IModelList<MonitorCpuModel>>
    {
        public const string GUID = "8EB50B4A-E5EC-445A-BD0D-B280DA7052DF";

        #region Implementations
        /// <summary>
        /// Both routing GUIDs are parsed from string literals on every read, and their values match
        /// LoggerCommand's.
        /// </summary>
        public override Guid AdapterGuid => new Guid("19372018-7766-4D1E-AB21-734DC0C742DC");
        public override Guid ControllerGuid => new Guid("6BD2216B-3B6A-444A-8E51-8832E0A1CC6C");
        public override Guid CommandGuid => typeof(MonitorCpuCommand).GUID;
        #endregion
    }
}
