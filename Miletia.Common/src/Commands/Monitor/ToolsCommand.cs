/*
 * Declares the command that returns a single ToolsModel, using the shared monitor adapter GUID and
 * a controller GUID of its own.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.Monitor;

namespace Miletia.Common.Commands.Monitor
{
    [Serializable]
    [Guid(GUID)]
    public class ToolsCommand : Command<ToolsModel>
    {
        public const string GUID = "22080F7D-6B1D-42D4-87CC-E1594F8A8EEA";

        #region Implementations
        public override Guid AdapterGuid => new Guid("19372018-7766-4D1E-AB21-734DC0C742DC");
        public override Guid ControllerGuid => new Guid("37EB7CBC-8F61-4198-A65E-BD93DB363C9C");
        /// <summary>
        /// Resolves to GUID through the [Guid] attribute.
        /// </summary>
        public override Guid CommandGuid => typeof(ToolsCommand).GUID;
        #endregion
    }
}
