using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.PatchManagement
{
    /// <summary>
    /// Item waiting in the patch-management queue for one agent; subclasses carry the data.
    /// </summary>
    public abstract class PatchManagementQueueItemPoco : Entity
    {
        public virtual int AgentId { get; set; }

        public virtual DateTime CreatedAt { get; set; }
    }
}
