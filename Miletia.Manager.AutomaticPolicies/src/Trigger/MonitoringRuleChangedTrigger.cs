/*
 * Passes every monitoring-rule-changed event, since IsRunNeeded always returns true and ignores
 * its arguments. RunOnce yields null, so no one-off run data is produced.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Dao;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class MonitoringRuleChangedTrigger : ITriggerSettings<MonitoringRuleChangedTriggerData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref MonitoringRuleChangedTriggerData triggerResult)
        {
            return true;
        }

        public MonitoringRuleChangedTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
