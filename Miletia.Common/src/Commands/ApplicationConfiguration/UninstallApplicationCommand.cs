/*
 * Serializable command that carries an ApplicationsModel from the inventory models. It is sent to
 * the adapter and controller shared by the application configuration commands, is editable by
 * default and is always viewable.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;
using Miletia.Common.Command;
using Miletia.Common.Models.Inventory;

namespace Miletia.Common.Commands.ApplicationConfiguration
{
    [Serializable]
    [Guid(GUID)]
    public class UninstallApplicationCommand : Command<ApplicationsModel>, ICommandEditable
    {
        public const string GUID = "6A3644F1-9845-451D-9DAC-6AB102DCE6C1";
        public override Guid AdapterGuid => new Guid("aff71c0d-59df-3740-9a30-ba90c14c0977");

        public override Guid ControllerGuid => new Guid("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");

        public override Guid CommandGuid => typeof(UninstallApplicationCommand).GUID;

        private bool isEditable = true;
        /// <summary>
        /// Starts true from the field above, and any caller can switch it off.
        /// </summary>
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        public bool IsViewable { get => true; }
    }
}
