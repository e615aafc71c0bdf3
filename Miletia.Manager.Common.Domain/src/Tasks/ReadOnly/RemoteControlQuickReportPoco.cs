using Miletia.Manager.Common.Domain.Config.ReadOnly;
using System.Collections.Generic;

namespace Miletia.Manager.Common.Domain.Tasks.ReadOnly
{
    /// <summary>
    /// Aggregate class containing informations on remote control acquisition
    /// </summary>
    public class RemoteControlQuickReportPoco : AgentEnrolledBasePoco
    {
        /// <summary>
        /// Gets or sets the IP address of the agent instance
        /// </summary>
        public virtual string IpAddress { get; set; }

        /// <summary>
        /// Gets the list of tasks referencing an instance of the AddRemoteControlCommand
        /// </summary>
        public virtual IList<TaskPoco> Tasks { get; set; }
    }
}
