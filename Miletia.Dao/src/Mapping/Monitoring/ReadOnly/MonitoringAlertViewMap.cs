/*
 * Maps agents with their monitoring alerts for the alert view, on top of AgentEnrolledBaseMap.
 */
using Miletia.Manager.Common.Domain.Config;
using FluentNHibernate.Mapping;
using Miletia.Dao.Mapping.Config.ReadOnly;
using Miletia.Dao.Mapping.Inventory;
using Miletia.Manager.Common.Domain.Monitoring.ReadOnly;

namespace Miletia.Dao.Mapping.Monitoring.ReadOnly
{
    internal class MonitoringAlertViewMap : AgentEnrolledBaseMap<MonitoringAlertViewPoco>
    {
        public MonitoringAlertViewMap()
        {
            // Alerts are joined on Agent_Id without cascade. The Where clause below is added to
            // every query that loads this entity.
            HasMany(x => x.Alerts)
                .KeyColumn("Agent_Id")
                .Cascade.None();

            // Reporting must NEVER show Agent from IOT license
            Where($"Licence = {(int) LicenseType.Full} AND Removed = 0 AND EnrollementState = {(int) EnrollementState.Enrolled}");
        }
    }
}
