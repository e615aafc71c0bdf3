/*
 * Maps BiosPoco to its own table wp_bios as a Fluent NHibernate joined subclass of its mapped
 * parent; Date and Version go through SchemaUtils column helpers, and Type is stored as BiosType.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.Dao.Mapping.Inventory
{
    // ReSharper disable once InconsistentNaming
    internal sealed class BiosMap : SubclassMap<BiosPoco>
    {
        private const string suffixe = "bios";
        public BiosMap()
        {
            Table("wp_bios");

            SchemaUtils.CustomDateTime(Map(p => p.Date));
            SchemaUtils.CustomText(Map(p => p.Version));
            Map(p => p.Type).Column("BiosType");
            Map(p => p.AssetTag);
        }
    }
}
