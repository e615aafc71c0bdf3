/*
 * Read-only view built on AgentEnrolledBasePoco that adds a list of incidents.
 */
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Manager.Common.Domain.Monitoring.ReadOnly
{
    public class IncidentDashboardPoco : AgentEnrolledBasePoco
    {
        public virtual IList<IncidentManagementPoco> Incidents { get; set; }
    }
}
