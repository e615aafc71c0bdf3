/*
 * Group of monitoring rules blocking a removal, supplying the localized group description,
 * remove-button label and remove-condition label from fixed localization keys.
 */
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Modals.RemoveItemModal.CustomFields
{
    public class MonitoringBlockingDetails : RemoveDependentItemsDetails
    {
        public override string ItemsToRemoveDescription => Localization.Instance["QueryAgent_MonitoringRules"];
        public override string RemoveBtnLocalization => Localization.Instance["Custom_Field_BlockingElements_MonitoringRule"];
        public override string RemoveReferencesLocalization => Localization.Instance["Custom_Field_BlockingElements_RemoveConditionBtn"];
    }
}
