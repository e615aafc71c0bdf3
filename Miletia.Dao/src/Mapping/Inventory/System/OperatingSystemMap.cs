/*
 * Maps operating-system records to wp_system_operatingsystem with read-write second-level caching.
 * It stores OS name with service pack, product id, build number, architecture and feature-update
 * version.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.System;

namespace Miletia.Dao.Mapping.Inventory.System
{
    internal sealed class OperatingSystemMap : ClassMap<OperatingSystemPoco>
    {
        internal const string suffixe = "system_operatingsystem";

        public OperatingSystemMap()
        {
            Cache.ReadWrite();
            Table("wp_system_operatingsystem");

            Id(x => x.Id);
            Map(p => p.OsAndSp);
            Map(p => p.ProductId);
            Map(p => p.BuildNumber);
            Map(p => p.OsName);
            Map(p => p.Architecture);
            Map(p => p.FeatureUpdateVersion);
        }
    }
}
