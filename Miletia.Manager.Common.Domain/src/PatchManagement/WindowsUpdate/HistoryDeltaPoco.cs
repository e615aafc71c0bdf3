using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;

namespace Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Queued HistoryDelta received from an agent.
    /// </summary>
    public class HistoryDeltaPoco : PatchManagementQueueItemPoco
    {
        public virtual HistoryDelta Data { get; set; }
    }
}
