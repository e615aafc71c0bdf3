/*
 * Read-only view built on AgentEnrolledBasePoco that adds an IP address string and a list of
 * incidents.
 */
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Manager.Common.Domain.Monitoring.ReadOnly
{
    public class IncidentManagementViewPoco : AgentEnrolledBasePoco
    {
        /// <summary>
        /// Porc.FK_ENTITY_IP_ADRESSES
        /// Porc.Ip
        /// </summary>
        public virtual string IpAddress { get; set; }

        public virtual IList<IncidentManagementPoco> Incidents { get; set; }
    }
}
