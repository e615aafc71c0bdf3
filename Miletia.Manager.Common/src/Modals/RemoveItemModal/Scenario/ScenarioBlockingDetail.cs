/*
 * Removal detail for an automatic policy: fixed paths for deleting the policy or only its
 * custom-field references, and localized text shown when it cannot be removed.
 */
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Modals.RemoveItemModal.Scenario
{
    public class ScenarioBlockingDetail : RemoveDependentDetail
    {
        public override string DeleteAction => "/AutomaticPolicies/DeletePolicy";
        public override string DeleteReferencesAction => "/AutomaticPolicies/DeleteCustomFieldInPolicy";

        public override string NotRemovableText => Localization.Instance["Scenario_BlockingElement_out_of_scope"];
    }
}
