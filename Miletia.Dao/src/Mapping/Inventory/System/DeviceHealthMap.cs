/*
 * Maps per-device health readings to wp_device_health: free disk space, average CPU and RAM
 * consumption, and SMART status, keyed by Id.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.Dao.Mapping.Inventory.System
{
    internal sealed class DeviceHealthMap : ClassMap<DeviceHealthPoco>
    {
        internal const string suffixe = "device_health";

        public DeviceHealthMap()
        {
            Table("wp_device_health");

            this.Id(x => x.Id);
            Map(p => p.AvailableFreeSpace);
            Map(p => p.AverageCpuConsumption);
            Map(p => p.AverageRamConsumption);
            Map(p => p.SmartStatus);
        }
    }
}
