/*
 * Builds a dashboard entity over enrolled, fully licensed, non-removed agents. Each health metric
 * is a SQL formula that reads the linked wp_device_health row and buckets its percentage into a
 * HealthStatus colour.
 */
namespace Miletia.Dao.Mapping.Config.ReadOnly
{
    using Miletia.Manager.Common.Domain.Config;
    using Miletia.Dao.Utils;
    using Miletia.Manager.Common.Domain.Config.ReadOnly;

    internal class DeviceHealthDashboardMap : AgentEnrolledBaseMap<DeviceHealthDashboardPoco>
    {
        public DeviceHealthDashboardMap()
        {
            this.Where($"Licence = {(int)LicenseType.Full} AND Removed = 0 AND EnrollementState = {(int)EnrollementState.Enrolled}");

            // Both thresholds are shared by all three metrics. A value above 80 is Orange, a value
            // below 50 is Green, and anything from 50 to 80 inclusive is Blue.
            int limitOrange = 80;
            int limitGreen = 50;
            // Free space is turned into used space first. With 15 free, used is 85, which is above
            // 80, so Orange. With 60 free, used is 40, so Green. With 30 free, used is 70, so
            // Blue. A NULL value fails both tests and falls to Blue.
            string freespacesql = $@"CASE WHEN 100 - dh_.AvailableFreeSpace > {limitOrange} THEN {(int)HealthStatus.Orange} WHEN 100 - dh_.AvailableFreeSpace < {limitGreen} THEN {(int)HealthStatus.Green} ELSE {(int)HealthStatus.Blue} END";
            // A Formula property is read through a correlated subquery keyed on this row's
            // DeviceHealth_Id, and NHibernate never writes it. If no health row matches, the
            // subquery yields NULL.
            this.Map(t => t.FreeSpace).Formula("(SELECT " + freespacesql + " FROM wp_device_health dh_ WHERE dh_.Id = DeviceHealth_Id)").AsEnum<HealthStatus>();

            // CPU is compared directly with no inversion, so an average of 90 gives Orange and 20
            // gives Green.
            string cpusql = $@"CASE WHEN dh_.AverageCpuConsumption > {limitOrange} THEN {(int)HealthStatus.Orange} WHEN dh_.AverageCpuConsumption < {limitGreen} THEN {(int)HealthStatus.Green} ELSE {(int)HealthStatus.Blue} END";
            this.Map(t => t.CpuConsumption).Formula("(SELECT " + cpusql + " FROM wp_device_health dh_ WHERE dh_.Id = DeviceHealth_Id)").AsEnum<HealthStatus>();

            string ramsql = $@"CASE WHEN dh_.AverageRamConsumption > {limitOrange} THEN {(int)HealthStatus.Orange} WHEN dh_.AverageRamConsumption < {limitGreen} THEN {(int)HealthStatus.Green} ELSE {(int)HealthStatus.Blue} END";
            this.Map(t => t.RamConsumption).Formula("(SELECT " + ramsql + " FROM wp_device_health dh_ WHERE dh_.Id = DeviceHealth_Id)").AsEnum<HealthStatus>();
        }
    }
}
