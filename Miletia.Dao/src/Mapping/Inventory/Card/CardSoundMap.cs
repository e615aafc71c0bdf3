/*
 * Maps the sound-card subclass to wp_card_sound, adding only description and state columns to the
 * inherited mapping.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.Card;

namespace Miletia.Dao.Mapping.Inventory.Card
{
    internal sealed class CardSoundMap : SubclassMap<CardSoundPoco>
    {
        private const string suffixe = "card_sound";

        public CardSoundMap()
        {
            Table("wp_card_sound");
            Map(p => p.Description);
            Map(p => p.State);
        }
    }
}
