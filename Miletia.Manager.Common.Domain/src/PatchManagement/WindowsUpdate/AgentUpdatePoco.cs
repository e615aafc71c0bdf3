using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// An update as reported by one agent, with its state on that agent.
    /// </summary>
    public class AgentUpdatePoco : Entity, IEntityWithAgent, IEntityWithUpdate
    {
        public AgentUpdatePoco()
        {
        }

        public AgentUpdatePoco(AgentPoco agent, UpdatePoco update)
        {
            Agent = agent;
            Update = update;
        }

        public virtual AgentPoco Agent { get; set; }

        public virtual UpdatePoco Update { get; set; }

        public virtual bool IsDownloaded { get; set; }

        public virtual bool IsInstalled { get; set; }

        public virtual bool? IsPresent { get; set; }

        public virtual long MaxDownloadSize { get; set; }

        public virtual UpdateCategory Category { get; set; }

        public virtual AgentUpdateStatus Status { get; set; }

        public virtual bool AllowInstallation { get; set; }

        public virtual bool Taken { get; set; }

        public virtual string ErrorCode { get; set; }

        public virtual string ErrorMessage { get; set; }
    }
}
