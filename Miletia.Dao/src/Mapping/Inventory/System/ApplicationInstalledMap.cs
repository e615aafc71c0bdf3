/*
 * Maps installed applications to wp_system_application_installed with second-level read-write
 * caching. The date and description mappings are handed to SchemaUtils helpers for their column
 * settings.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Mapping.Inventory.System
{
    internal sealed class ApplicationInstalledMap : ClassMap<ApplicationInstalledPoco>
    {
        internal const string suffixe = "system_application_installed";

        public ApplicationInstalledMap()
        {
            Cache.ReadWrite();
            Table("wp_system_application_installed");

            this.Id(x => x.Id);
            SchemaUtils.CustomDateTime(this.Map(p => p.InstallDate));
            this.Map(p => p.Name);
            this.Map(p => p.Version);
            this.Map(p => p.Publisher);
            this.Map(p => p.Architecture);
            this.Map(p => p.InstalledSize);
            this.Map(p => p.Section);
            SchemaUtils.CustomText(this.Map(p => p.Description));
            // UninstallerOption may not be null. Rows inserted by SQL that omits it get the schema
            // default 1.
            this.Map(p => p.UninstallerOption)
                .Not.Nullable()
                .Default("1");
        }
    }
}
