/*
 * Serializable, transferable command that carries a ManageApplicationModel. It is addressed to the
 * same adapter and controller as the other application configuration commands here.
 */
using System;
using System.Runtime.InteropServices;
using Miletia.Common.Command;
using Miletia.Common.Models.ApplicationConfiguration;

namespace Miletia.Common.Commands.ApplicationConfiguration
{
    [Serializable]
    [Guid(GUID)]
    public class ManageApplicationCommand : Command<ManageApplicationModel>, ICommandEditable, ICommandTransfer<ManageApplicationModel>
    {
        public const string GUID = "9FB69ED4-E1ED-4DC2-A215-498E8EF98F73";
        public override Guid AdapterGuid => new Guid("aff71c0d-59df-3740-9a30-ba90c14c0977");

        public override Guid ControllerGuid => new Guid("B48B8E7A-DFB3-496E-815C-57E2E1B99C43");

        public override Guid CommandGuid => typeof(ManageApplicationCommand).GUID;

        /// <summary>
        /// Only the getter is overridden, so reads return true for this command through any
        /// reference.
        /// </summary>
        public override bool IsPersistant => true;

        /// <summary>
        /// Set to false here while IsPersistant is true, because the two flags are independent of
        /// each other.
        /// </summary>
        public override bool PlayOnlyInPersistance => false;

        private bool isEditable = true;
        public bool IsEditable { get => isEditable; set => isEditable = value; }

        public bool IsViewable { get => true; }
    }
}
