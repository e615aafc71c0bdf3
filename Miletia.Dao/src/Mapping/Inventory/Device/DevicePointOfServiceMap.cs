/*
 * Maps the point-of-service device subclass to wp_device_pos. It stores identity data (category,
 * manufacturer, model, serial, firmware revision), the interface, install and last-connection
 * dates, and the device's error and health readings.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.Device;

namespace Miletia.Dao.Mapping.Inventory.Device
{
    internal sealed class DevicePointOfServiceMap : SubclassMap<DevicePointOfServicePoco>
    {
        private const string suffixe = "device_pos";

        public DevicePointOfServiceMap()
        {
            Table("wp_device_pos");
            Map(p => p.DeviceCategory);
            Map(p => p.FirmwareRevision);
            Map(p => p.InstallationDate);
            Map(p => p.Interface);
            Map(p => p.LastConnectionDate);
            Map(p => p.Manufacturer);
            Map(p => p.Model);
            Map(p => p.Serial);
            // The error code, extended code, health state and error type sit in separate columns
            // next to the overall State.
            Map(p => p.ErrorCode);
            Map(p => p.ErrorCodeExtended);
            Map(p => p.CheckHealthState);
            Map(p => p.ErrorType);
            Map(p => p.State);
        }
    }
}
