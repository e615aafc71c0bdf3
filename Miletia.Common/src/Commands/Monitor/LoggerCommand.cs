/*
 * Declares the command that returns a single LoggerModel, using the same adapter and controller
 * GUIDs as the CPU, RAM and temperature monitor commands.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.Monitor;

namespace Miletia.Common.Commands.Monitor
{
    [Serializable]
    [Guid(GUID)]
    public class LoggerCommand : Command<LoggerModel>
    {
        public const string GUID = "B0D5ED6F-5D22-4BF3-A5E4-30829B86C298";

        #region Implementations
        public override Guid AdapterGuid => new Guid("19372018-7766-4D1E-AB21-734DC0C742DC");
        public override Guid ControllerGuid => new Guid("6BD2216B-3B6A-444A-8E51-8832E0A1CC6C");
        /// <summary>
        /// Equals GUID through the [Guid] attribute.
        /// </summary>
        public override Guid CommandGuid => typeof(LoggerCommand).GUID;
        #endregion
    }
}
