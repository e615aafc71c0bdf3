/*
 * Read-only view built on AgentEnrolledBasePoco that adds a list of monitoring alerts.
 */
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Manager.Common.Domain.Monitoring.ReadOnly
{
    public class MonitoringAlertViewPoco : AgentEnrolledBasePoco
    {
        public virtual IList<MonitoringAlertPoco> Alerts { get; set; }
    }
}
