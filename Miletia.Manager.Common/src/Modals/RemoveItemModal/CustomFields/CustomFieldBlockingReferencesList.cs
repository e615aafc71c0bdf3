/*
 * References list whose header text is the localized custom-field blocking-condition description,
 * read on each access.
 */
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Modals.RemoveItemModal.CustomFields
{
    public class CustomFieldBlockingReferencesList : RemoveDependentItemsReferencesList
    {
        public override string Description => Localization.Instance["Custom_Field_BlockingElements_BlockingCondition"];
    }
}
