/*
 * Maps installed hotfixes to wp_system_qfe with read-write caching. It records hotfix id,
 * installer, install date, name, and old and new versions. The description goes through
 * SchemaUtils.CustomText.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Mapping.Inventory.System
{
    internal sealed class QfeMap : ClassMap<QfePoco>
    {
        private const string suffixe = "system_qfe";

        public QfeMap()
        {
            Table("wp_system_qfe");

            Id(x => x.Id);
            Cache.ReadWrite();
            Map(p => p.HotFixId);
            Map(p => p.InstalledBy);
            Map(p => p.InstalledOn);
            Map(p => p.Name);
            Map(p => p.OldVersion);
            Map(p => p.NewVersion);
            SchemaUtils.CustomText(Map(p => p.Description));
        }
    }
}
