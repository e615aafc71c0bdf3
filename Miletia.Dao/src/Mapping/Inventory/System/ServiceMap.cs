/*
 * Maps system services to wp_system_service with read-write caching. It stores display and
 * technical names, start mode and started flag. Description and Path mappings both pass through
 * SchemaUtils.CustomText.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Mapping.Inventory.System
{
    internal sealed class ServiceMap : ClassMap<ServicePoco>
    {
        private const string suffixe = "system_service";

        public ServiceMap()
        {
            Table("wp_system_service");

            this.Id(x => x.Id);

            Cache.ReadWrite();
            Map(p => p.Name);
            SchemaUtils.CustomText(Map(p => p.Description));
            Map(p => p.StartMode);
            SchemaUtils.CustomText(Map(p => p.Path));
            Map(p => p.Started);
            Map(p => p.TechnicalName);
        }
    }
}
