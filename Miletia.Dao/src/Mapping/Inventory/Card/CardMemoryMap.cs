/*
 * Maps the memory-card subclass to table wp_card_memory, storing size, bank label, speed, slot
 * number and related module details beside the base class's columns.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.Card;

namespace Miletia.Dao.Mapping.Inventory.Card
{
    internal sealed class CardMemoryMap : SubclassMap<CardMemoryPoco>
    {
        private const string suffixe = "card_memory";

        public CardMemoryMap()
        {
            Table("wp_card_memory");
            Map(p => p.Size);
            Map(p => p.BankLabel);
            Map(p => p.Description);
            // Type is stored in column MemoryType.
            Map(p => p.Type).Column("MemoryType");
            Map(p => p.Speed);
            Map(p => p.SlotNumber);
            Map(p => p.Info);
        }
    }
}
