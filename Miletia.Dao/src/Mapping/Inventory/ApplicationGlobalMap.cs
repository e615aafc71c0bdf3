/*
 * Maps globally listed applications onto wp_application_global, with read-write second-level
 * caching of both the entity and its agent link.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Mapping.Config.ReadOnly;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;

namespace Miletia.Dao.Mapping.Inventory
{
    internal sealed class ApplicationGlobalMap : ClassMap<ApplicationGlobalPoco>
    {
        internal const string suffixe = "application_global";

        public ApplicationGlobalMap()
        {
            Cache.ReadWrite();

            Id(x => x.Id);

            Table("wp_application_global");

            Map(p => p.Publisher);
            Map(p => p.Name);
            Map(p => p.Version);
            Map(p => p.WingetAvailableVersion);
            Map(p => p.WingetAvailablePackageName);
            SchemaUtils.AsEnum<WingetUpdateStatus>(Map(p => p.WingetAvailableUpdate));

            // Inverse leaves the wp_application_global_agent rows to the agent side, so changes
            // made to this collection are not written. Extra-lazy loading lets counts and lookups
            // query the table without loading every agent.
            HasManyToMany(p => p.Agents).Table("wp_application_global_agent").ParentKeyColumn("Application_Id").ChildKeyColumn("Agent_Id").Inverse().Cascade.None().ExtraLazyLoad().Cache.ReadWrite();
        }
    }
}
