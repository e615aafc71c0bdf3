/*
 * Removal detail for a monitoring rule: fixed paths for deleting the rule or only its custom-field
 * references, and localized text shown when it cannot be removed.
 */
using Miletia.Common.Utils;

namespace Miletia.Manager.Common.Modals.RemoveItemModal.Monitoring
{
    public class MonitoringRuleBlockingDetail : RemoveDependentDetail
    {
        public override string DeleteAction => "/Library/RemoveRule";

        public override string DeleteReferencesAction => "/Monitoring/DeleteCustomFieldInMonitoring";

        public override string NotRemovableText => Localization.Instance["MonitoringRule_BlockingElement_out_of_scope"];
    }
}
