/*
 * Group of policies blocking a removal, supplying the localized group description, remove-button
 * label and remove-condition label from fixed localization keys.
 */
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Modals.RemoveItemModal.Scenario
{
    public class ScenarioBlockingDetails : RemoveDependentItemsDetails
    {
        public override string ItemsToRemoveDescription => Localization.Instance["AutoPolicies_Policy"];
        public override string RemoveBtnLocalization => Localization.Instance["Custom_Field_BlockingElements_Scenario"];
        public override string RemoveReferencesLocalization => Localization.Instance["Custom_Field_BlockingElements_RemoveConditionBtn"];
    }
}
