/*
 * Maps MotherboardPoco as a joined subclass in wp_motherboard, which adds no columns and holds
 * only each row's key.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.Dao.Mapping.Inventory
{
    internal sealed class MotherboardMap : SubclassMap<MotherboardPoco>
    {
        // ReSharper disable once InconsistentNaming
        private const string suffixe = "motherboard";
        public MotherboardMap()
        {
            Table("wp_motherboard");
        }

    }
}
