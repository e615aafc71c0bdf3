/*
 * Maps the monitor subclass to wp_device_monitor, with caption, description, libelle, build date
 * and monitor type. MonitorType keeps its own name, with no Column call.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.Device;

namespace Miletia.Dao.Mapping.Inventory.Device
{
    internal sealed class DeviceMonitorMap : SubclassMap<DeviceMonitorPoco>
    {
        private const string suffixe = "device_monitor";

        public DeviceMonitorMap()
        {
            Table("wp_device_monitor");
            Map(p => p.Description);
            Map(p => p.Caption);
            Map(p => p.BuildDate);
            Map(p => p.Libelle);
            Map(p => p.MonitorType);
        }
    }
}
