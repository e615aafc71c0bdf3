/*
 * Maps PortConnectorPoco as a joined subclass in wp_port_connector with two columns; its Type
 * property is stored under ConnectorType.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.Dao.Mapping.Inventory
{
    internal sealed class PortConnectorMap : SubclassMap<PortConnectorPoco>
    {
        private const string suffixe = "port_connector";

        public PortConnectorMap()
        {
            Table("wp_port_connector");

            Map(p => p.Type).Column("ConnectorType");
            Map(p => p.Interface);
        }
    }
}
