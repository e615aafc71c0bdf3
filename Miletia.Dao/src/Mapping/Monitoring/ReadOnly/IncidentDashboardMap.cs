/*
 * Maps the incident dashboard's view of agents on top of AgentEnrolledBaseMap, each agent with its
 * incidents.
 */
using Miletia.Manager.Common.Domain.Config;
using FluentNHibernate.Mapping;
using Miletia.Dao.Mapping.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Monitoring.ReadOnly;

namespace Miletia.Dao.Mapping.Monitoring.ReadOnly
{
    internal class IncidentDashboardMap : AgentEnrolledBaseMap<IncidentDashboardPoco>
    {
        public IncidentDashboardMap()
        {
            // Reporting must NEVER show Agent from IOT license
            Where($"Licence = {(int) LicenseType.Full} AND Removed = 0 AND EnrollementState = {(int) EnrollementState.Enrolled}");

            // Incidents are joined on Agent_Id and never cascaded, so the dashboard only reads
            // them.
            HasMany(x => x.Incidents)
                .KeyColumn("Agent_Id")
                .Cascade.None();
        }
    }
}
