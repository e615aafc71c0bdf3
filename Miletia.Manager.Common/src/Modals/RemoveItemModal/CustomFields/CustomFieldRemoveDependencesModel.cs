/*
 * Removal dialog model for a custom field, taking its title and description from fixed
 * localization keys on each access.
 */
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Modals.RemoveItemModal.CustomFields
{
    public class CustomFieldRemoveDependencesModel : RemoveDependentItemsModel
    {
        public override string Title => Localization.Instance["Custom_Field_BlockingElements_Title"];
        public override string Description => Localization.Instance["Custom_Field_BlockingElements"];
    }
}
