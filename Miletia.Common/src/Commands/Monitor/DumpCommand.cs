using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.Monitor;

namespace Miletia.Common.Commands.Monitor
{
    /// <summary>
    /// Asks the agent for a diagnostic dump; handled by the monitor adapter, which uploads it.
    /// </summary>
    [Serializable]
    [Guid(GUID)]
    public class DumpCommand : Command<DumpModel>, ICommandUpload<DumpModel>
    {
        public const string GUID = "3F8D2C61-95B4-4E0A-A7C3-D16E58B2F904";

        #region Implementations
        public override Guid AdapterGuid => new Guid("19372018-7766-4D1E-AB21-734DC0C742DC");
        public override Guid ControllerGuid => new Guid("6BD2216B-3B6A-444A-8E51-8832E0A1CC6C");
        public override Guid CommandGuid => typeof(DumpCommand).GUID;
        #endregion
    }
}
