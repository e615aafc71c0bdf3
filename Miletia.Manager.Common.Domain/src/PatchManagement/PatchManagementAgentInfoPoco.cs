using System;
using Miletia.Common.Mqtt.PatchManagement;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Domain.PatchManagement
{
    /// <summary>
    /// Patch-management state of one agent; a null value means not reported yet.
    /// </summary>
    public class PatchManagementAgentInfoPoco : Entity, IEntityWithAgent
    {
        public virtual AgentPoco Agent { get; set; }

        public virtual SearchStatus? SearchStatus { get; set; }

        public virtual bool? IsCheckingUpdates { get; set; }

        public virtual DateTime? LastUpdatesCheckDate { get; set; }

        public virtual UpdatesCheckStatus? LastUpdatesCheckStatus { get; set; }

        public virtual UpdateCheckError LastUpdatesCheckError { get; set; }

        public virtual AvailableUpdatesDetails AvailableUpdates { get; set; }

        public virtual bool? WindowsUpdateServiceDisabled { get; set; }
    }
}
