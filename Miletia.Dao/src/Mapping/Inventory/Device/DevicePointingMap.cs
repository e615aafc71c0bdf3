/*
 * Maps the pointing-device subclass to wp_device_pointing, storing caption, description, interface
 * and type.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.Device;

namespace Miletia.Dao.Mapping.Inventory.Device
{
    internal sealed class DevicePointingMap : SubclassMap<DevicePointingPoco>
    {
        private const string suffixe = "device_pointing";

        public DevicePointingMap()
        {
            Table("wp_device_pointing");
            Map(p => p.Caption);
            Map(p => p.Description);
            // Type is written to column PointingType.
            Map(p => p.Type).Column("PointingType");
            Map(p => p.Interface);
        }
    }
}
