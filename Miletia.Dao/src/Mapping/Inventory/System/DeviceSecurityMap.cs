/*
 * Maps a device's security state to wp_device_security, one column each for antispyware,
 * antivirus, automatic updates, firewall, internet settings, UAC control and the WSC service.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.Dao.Mapping.Inventory.System
{
    internal sealed class DeviceSecurityMap : ClassMap<DeviceSecurityPoco>
    {
        internal const string suffixe = "device_security";

        public DeviceSecurityMap()
        {
            Table("wp_device_security");

            this.Id(x => x.Id);
            this.Map(x => x.Antispyware);
            this.Map(x => x.Antivirus);
            this.Map(x => x.AutoUpdate);
            this.Map(x => x.Firewall);
            this.Map(x => x.InternetSettings);
            this.Map(x => x.UACControl);
            this.Map(x => x.WSCService);
        }
    }
}
