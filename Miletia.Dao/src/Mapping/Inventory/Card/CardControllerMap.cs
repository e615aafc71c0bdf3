/*
 * Maps the controller-card subclass to table wp_card_controller, holding only its own columns;
 * inherited properties stay with the base class's mapping.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.Card;

namespace Miletia.Dao.Mapping.Inventory.Card
{
    internal sealed class CardControllerMap : SubclassMap<CardControllerPoco>
    {
        private const string suffixe = "card_controller";

        public CardControllerMap()
        {
            Table("wp_card_controller");

            Map(p => p.Caption);
            Map(p => p.Description);
            Map(p => p.HardwareVersion);
            // Column stores Type as ControllerType instead of a name taken from the property.
            Map(p => p.Type).Column("ControllerType");
        }
    }
}
