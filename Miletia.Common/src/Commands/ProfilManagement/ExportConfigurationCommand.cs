/*
 * Declares the command that returns an ExportConfigurationModel, sharing its adapter and
 * controller GUIDs with ExportInventoryCommand.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Models.ProfilManagement;
using Miletia.Common.Command;

namespace Miletia.Common.Commands.ProfilManagement
{
    [Serializable]
    [Guid(GUID)]
    public class ExportConfigurationCommand : Command<ExportConfigurationModel>
    {
        public const string GUID = "1636A2F4-1723-442A-9093-1D62DE402CEE";

        #region Implementations
        public override Guid AdapterGuid => new Guid("19296533-9EFF-4A34-AE83-896F842A22F0");
        public override Guid ControllerGuid => new Guid("A5C1A252-69E1-47AE-9DB5-0E316FB8391C");
        /// <summary>
        /// Uses typeof on this exact class, so even an instance of a subclass reports this class's
        /// GUID, unlike ExportInventoryCommand.
        /// </summary>
        public override Guid CommandGuid => typeof(ExportConfigurationCommand).GUID;
        #endregion
    }
}
