using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;

namespace Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Queued HistoryDeltaExtended received from an agent.
    /// </summary>
    public class HistoryDeltaExtendedPoco : PatchManagementQueueItemPoco
    {
        public virtual HistoryDeltaExtended Data { get; set; }
    }
}
