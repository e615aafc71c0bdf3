/*
 * Passes every monitoring-rule-created event, since IsRunNeeded always returns true and ignores
 * its arguments. RunOnce yields null, so no one-off run data is produced.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Dao;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class MonitoringRuleCreatedTrigger : ITriggerSettings<MonitoringRuleCreatedTriggerData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref MonitoringRuleCreatedTriggerData triggerResult)
        {
            return true;
        }

        public MonitoringRuleCreatedTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
