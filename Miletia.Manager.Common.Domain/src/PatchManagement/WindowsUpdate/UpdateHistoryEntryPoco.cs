using System;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// One entry of an agent's Windows Update history.
    /// </summary>
    public class UpdateHistoryEntryPoco : Entity
    {
        public virtual AgentPoco Agent { get; set; }

        public virtual string Thumbprint { get; set; }

        public virtual Guid? UpdateIdentifier { get; set; }

        public virtual string Title { get; set; }

        public virtual string Description { get; set; }

        public virtual string SupportUrl { get; set; }

        public virtual string KBArticle { get; set; }

        public virtual DateTime Date { get; set; }

        public virtual UpdateOperation Operation { get; set; }

        public virtual OperationResultCode ResultCode { get; set; }

        public virtual string ErrorCode { get; set; }

        public virtual string ErrorMessage { get; set; }

        public virtual ServerSelection ServerSelection { get; set; }

        public virtual Guid ServiceId { get; set; }

        public virtual UpdateCategory Category { get; set; }

        /// <summary>
        /// Protected constructor
        /// </summary>
        protected UpdateHistoryEntryPoco()
        {
        }

        public UpdateHistoryEntryPoco(AgentPoco agent, string thumbprint, Guid updateIdentifier)
        {
            this.Agent = agent;
            this.Thumbprint = thumbprint;
            this.UpdateIdentifier = updateIdentifier;
        }
    }
}
