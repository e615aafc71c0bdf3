/*
 * Maps hardware entities to table wp_hardware with an identifier and manufacturer, model and
 * serial columns.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Dao.Mapping.Common
{
    internal sealed class HardwareMap : ClassMap<HardwareEntity>
    {
        private const string suffixe = "hardware";
        private const string subType = "type_hard";

        public HardwareMap()
        {
            Table("wp_hardware");
            // Entities go into the second-level cache with read-write concurrency, which keeps
            // cached copies consistent with updates made through NHibernate.
            Cache.ReadWrite();

            Id(x => x.Id);

            Map(p => p.Manufacturer);
            Map(p => p.Model);
            Map(p => p.Serial);
        }
    }
}
