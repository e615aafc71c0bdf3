/*
 * Maps the printer subclass to wp_device_printer, storing only its driver, port and ready flag
 * beside the base class's columns.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.Device;

namespace Miletia.Dao.Mapping.Inventory.Device
{
    internal sealed class DevicePrinterMap : SubclassMap<DevicePrinterPoco>
    {
        private const string suffixe = "device_printer";

        public DevicePrinterMap()
        {
            Table("wp_device_printer");
            Map(p => p.Driver);
            Map(p => p.Port);
            Map(p => p.Ready);
        }
    }
}
