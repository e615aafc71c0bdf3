/*
 * Stores manager configuration as key/value rows in wp_config. The Key property is the primary
 * key, held in a column named Id, so each key appears once.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Dao.Mapping.WebManager
{
    internal sealed class ManagerConfigurationMap : ClassMap<ManagerConfiguration>
    {
        private const string suffixe = "config";

        public ManagerConfigurationMap()
        {
            Table("wp_config");

            Id(x => x.Key).Column("Id");

            Map(p => p.Value);
        }
    }
}
