using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;

namespace Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Queued WindowsUpdatesDelta received from an agent.
    /// </summary>
    public class WindowsUpdatesDeltaPoco : PatchManagementQueueItemPoco
    {
        public virtual WindowsUpdatesDelta Data { get; set; }
    }
}
