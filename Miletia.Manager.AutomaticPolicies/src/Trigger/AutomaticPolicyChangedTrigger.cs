/*
 * Passes every automatic-policy-changed event, since IsRunNeeded always returns true and ignores
 * its arguments. RunOnce yields null, so no one-off run data is produced.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Dao;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class AutomaticPolicyChangedTrigger : ITriggerSettings<AutomaticPolicyChangedTriggerData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref AutomaticPolicyChangedTriggerData triggerResult)
        {
            return true;
        }

        public AutomaticPolicyChangedTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
