/*
 * Declares the command whose result is a list of ApplicationModel entries. It is routed through
 * the adapter GUID that every Monitor command here uses, and through a controller GUID no other
 * command uses.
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
    public class ApplicationRunningCommand : Command<IModelList<ApplicationModel>>
    {
        public const string GUID = "A24FC871-A0F1-4664-B0AE-EAA273CA8B08";

        #region Implementations
        public override Guid AdapterGuid => new Guid("19372018-7766-4D1E-AB21-734DC0C742DC");
        public override Guid ControllerGuid => new Guid("5A901C9D-9870-4F80-B9BE-74295DD6D378");
        /// <summary>
        /// Mirrors GUID through the type's [Guid] attribute.
        /// </summary>
        public override Guid CommandGuid => typeof(ApplicationRunningCommand).GUID;
        #endregion
    }
}
