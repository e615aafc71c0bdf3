/*
 * Base for patch-management commands: every subclass reports the same fixed adapter GUID and an
 * empty controller GUID, and exposes its typed Model through IPatchManagementCommand.
 */
using System;
using Miletia.Common.Commands;
using Miletia.Common.Models;

namespace Miletia.Common.Command
{
    [Serializable]
    public abstract class PatchManagementCommand<T> : CommandCommon<T>, IPatchManagementCommand
        where T : PatchManagementModel
    {
        public override Guid AdapterGuid => new Guid("871C5F38-EEEE-45BE-A165-74B1E3606F74");

        public override Guid ControllerGuid => Guid.Empty;

        PatchManagementModel IPatchManagementCommand.Model => this.Model;
    }
}
