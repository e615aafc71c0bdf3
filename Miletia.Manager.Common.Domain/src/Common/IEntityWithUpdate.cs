/*
 * Marks a type that holds a settable reference to an UpdatePoco.
 */
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;

namespace Miletia.Manager.Common.Domain.Common
{
    public interface IEntityWithUpdate
    {
        UpdatePoco Update { get; set; }
    }
}
