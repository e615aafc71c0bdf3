/*
 * Maps the incident management view of agents on top of AgentEnrolledBaseMap, adding the IP
 * address and the agent's incidents.
 */
using Miletia.Manager.Common.Domain.Config;
using FluentNHibernate.Mapping;
using Miletia.Dao.Mapping.Config.ReadOnly;
using Miletia.Dao.Mapping.Inventory;
using Miletia.Manager.Common.Domain.Monitoring.ReadOnly;

namespace Miletia.Dao.Mapping.Monitoring.ReadOnly
{
    internal class IncidentManagementViewMap : AgentEnrolledBaseMap<IncidentManagementViewPoco>
    {
        public IncidentManagementViewMap()
        {
            Map(x => x.IpAddress);
            // Incidents are joined on Agent_Id without cascade. The Where below is added to every
            // load of this entity and compares the enums' integer values.
            HasMany(x => x.Incidents)
                .KeyColumn("Agent_Id")
                .Cascade.None();

            // Reporting must NEVER show Agent from IOT license
            Where($"Licence = {(int) LicenseType.Full} AND Removed = 0 AND EnrollementState = {(int) EnrollementState.Enrolled}");
        }
    }
}
