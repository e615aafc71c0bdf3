/*
 * Declares the command that returns an ExportInventoryModel, routed to the same adapter and
 * controller as ExportConfigurationCommand.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.ProfilManagement;

namespace Miletia.Common.Commands.ProfilManagement
{
    [Serializable]
    [Guid(GUID)]
    public class ExportInventoryCommand : Command<ExportInventoryModel>
    {
        public const string GUID = "9A1189C6-3665-4BD8-85EE-3D393FD00F2B";

        #region Implementations
        public override Guid AdapterGuid => new Guid("19296533-9EFF-4A34-AE83-896F842A22F0");
        public override Guid ControllerGuid => new Guid("A5C1A252-69E1-47AE-9DB5-0E316FB8391C");
        /// <summary>
        /// Asks the runtime type, so a derived class with its own [Guid] attribute would report
        /// that value instead of GUID.
        /// </summary>
        public override Guid CommandGuid => this.GetType().GUID;
        #endregion
    }
}
