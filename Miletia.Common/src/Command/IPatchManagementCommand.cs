/*
 * Exposes a patch management command's model as a PatchManagementModel.
 */
using Miletia.Common.Models;

namespace Miletia.Common.Command
{
    public interface IPatchManagementCommand
    {
        PatchManagementModel Model { get; }
    }
}
