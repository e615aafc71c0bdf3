/*
 * Maps NetworkPoco to the wp_network table with FluentNHibernate. Id is the identifier, and each
 * other property listed becomes a column of the same name, since no column names are given.
 */
namespace Miletia.Dao.Mapping.Config
{
    using FluentNHibernate.Mapping;
    using Miletia.Manager.Common.Domain.Config;

    internal class NetworkMap : ClassMap<NetworkPoco>
    {
        const string suffixe = "network";

        public NetworkMap()
        {
            Table("wp_network");
            Id(x => x.Id);
            Map(x => x.AdapterName);
            Map(x => x.IpAddress);
            Map(x => x.Netmask);
            Map(x => x.NetworkAddress);
            Map(x => x.Gateway);
            Map(x => x.Dns);
            Map(x => x.MacAddress);
            Map(x => x.Dhcp);
            Map(x => x.IpStatus);
            Map(x => x.DnsAuto);
            Map(x => x.DnsSecondary);
            Map(x => x.Domain);
            // SettingId is mapped as a plain value column, not as a reference to another mapped
            // entity.
            Map(x => x.SettingId);
            Map(x => x.Speed);
        }
    }
}
