/*
 * Maps the keyboard subclass to wp_device_keyboard, storing the count of function keys, caption,
 * description and type.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.Device;

namespace Miletia.Dao.Mapping.Inventory.Device
{
    internal sealed class DeviceKeyboardMap : SubclassMap<DeviceKeyboardPoco>
    {
        private const string suffixe = "device_keyboard";

        public DeviceKeyboardMap()
        {
            Table("wp_device_keyboard");

            Map(p => p.NbFunctionKeys);
            Map(p => p.Caption);
            Map(p => p.Description);
            // Type goes to column KeyboardType, as the other Type properties here get their own
            // prefixed column.
            Map(p => p.Type).Column("KeyboardType");
        }
    }
}
