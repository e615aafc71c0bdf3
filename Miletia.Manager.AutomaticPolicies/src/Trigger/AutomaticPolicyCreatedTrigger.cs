/*
 * Passes every automatic-policy-created event, since IsRunNeeded always returns true and ignores
 * its arguments. RunOnce yields null, so no one-off run data is produced.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Dao;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class AutomaticPolicyCreatedTrigger : ITriggerSettings<AutomaticPolicyCreatedTriggerData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref AutomaticPolicyCreatedTriggerData triggerData)
        {
            return true;
        }

        public AutomaticPolicyCreatedTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
