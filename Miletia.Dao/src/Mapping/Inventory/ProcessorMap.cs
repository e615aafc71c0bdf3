/*
 * Maps ProcessorPoco as a joined subclass in wp_processor, adding frequency, core count and
 * architecture columns, each named after its property.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.Dao.Mapping.Inventory
{

    internal sealed class ProcessorMap : SubclassMap<ProcessorPoco>
    {
        // ReSharper disable once InconsistentNaming
        private const string suffixe = "processor";
        public ProcessorMap()
        {
            Table("wp_processor");

            Map(p => p.Frequency);
            Map(p => p.Cores);
            Map(p => p.Architecture);
        }
    }
}
