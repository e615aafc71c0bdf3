/*
 * Maps ComputerPoco as a joined subclass stored in wp_computer, adding two columns; InventoryMap
 * references it eagerly with a full cascade.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Inventory;

namespace Miletia.Dao.Mapping.Inventory
{
    internal class ComputerMap : SubclassMap<ComputerPoco>
    {
        // ReSharper disable once InconsistentNaming
        private const string suffixe = "computer";

        public ComputerMap()
        {
            Table("wp_computer");
            Map(x => x.TotalPhysicalMemory);
            Map(x => x.TpmVersion);
        }
    }
}
