/*
 * Group of conformity items blocking a removal, supplying the localized group description,
 * remove-button label and remove-condition label read from fixed localization keys.
 */
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Modals.RemoveItemModal.Conformity
{
    public class ConformityBlockingDetails : RemoveDependentItemsDetails
    {
        public override string ItemsToRemoveDescription => Localization.Instance["QueryAgent_Conformity"];
        public override string RemoveBtnLocalization => Localization.Instance["Custom_Field_BlockingElements_Conformity"];
        public override string RemoveReferencesLocalization => Localization.Instance["Custom_Field_BlockingElements_RemoveConditionBtn"];
    }
}
