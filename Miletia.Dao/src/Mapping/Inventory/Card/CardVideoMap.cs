/*
 * Maps the video-card subclass to wp_card_video, with chipset, memory quantity, resolution and
 * description columns. None of them sets an explicit column name.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.Card;

namespace Miletia.Dao.Mapping.Inventory.Card
{
    internal sealed class CardVideoMap : SubclassMap<CardVideoPoco>
    {
        private const string suffixe = "card_video";

        public CardVideoMap()
        {
            Table("wp_card_video");

            Map(p => p.Chipset);
            Map(p => p.MemoryQuantity);
            Map(p => p.Resolution);
            Map(p => p.Description);
        }
    }
}
