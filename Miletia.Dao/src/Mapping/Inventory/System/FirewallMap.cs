using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.Dao.Mapping.Inventory.System
{
    /// <summary>
    /// Root mapping with its own identifier; firewall rules are kept in a single column.
    /// </summary>
    internal sealed class FirewallMap : ClassMap<FirewallPoco>
    {
        private const string suffixe = "firewall";

        public FirewallMap()
        {
            Table("wp_firewall");

            this.Id(x => x.Id);
            // The rules are the agent's JSON list of every rule: as long a column as a JSON one.
            this.Map(x => x.Rules).Length(SchemaUtils.JsonLength);
        }
    }
}
