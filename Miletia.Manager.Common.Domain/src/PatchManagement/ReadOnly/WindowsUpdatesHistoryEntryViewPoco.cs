using System;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.PatchManagement.ReadOnly
{
    /// <summary>
    /// Read-only row of an agent's Windows Update history.
    /// </summary>
    public class WindowsUpdatesHistoryEntryViewPoco : Entity
    {
        public virtual string Title { get; set; }

        public virtual string Description { get; set; }

        public virtual string SupportUrl { get; set; }

        public virtual string KBArticle { get; set; }

        public virtual DateTime Date { get; set; }

        public virtual UpdateOperation Operation { get; set; }

        public virtual OperationResultCode ResultCode { get; set; }

        public virtual UpdateCategory Category { get; set; }
    }
}
