using System;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Windows Update search details reported by one agent; null search fields mean unknown.
    /// </summary>
    public class WindowsUpdateDetailsPoco : Entity, IEntityWithAgent
    {
        public WindowsUpdateDetailsPoco()
        {
        }

        public WindowsUpdateDetailsPoco(AgentPoco agent)
        {
            Agent = agent;
        }

        public virtual AgentPoco Agent { get; set; }

        public virtual DateTime? LastSearchDate { get; set; }

        public virtual bool? LastSearchSucceeded { get; set; }

        public virtual int? LastSearchErrorMessageNumber { get; set; }

        public virtual string LastSearchErrorMessageParams { get; set; }

        public virtual DateTime LastAutomaticUpdatesSearchDate { get; set; }

        public virtual string AutomaticUpdatesLastErrorCode { get; set; }

        public virtual string AutomaticUpdatesLastErrorMessage { get; set; }

        public virtual bool AutomaticUpdatesServiceEnabled { get; set; }
    }
}
