/*
 * Obsolete enrollment trigger whose IsRunNeeded and RunOnce both return false. Update maps it to a
 * default AgentEnrolledTrigger. Because it is marked obsolete with error set, any compile-time
 * reference to it fails.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Common.Update;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    [Obsolete("", true)]
    public class TrigEnrolled : ITriggerSettings, IUpdatableTrigger
    {
        public bool IsRunNeeded(ref object[] args)
        {
            return false;
        }

        public bool RunOnce(IActionSettings action, int recipeId)
        {
            return false;
        }

        public IUpdatedTrigger Update()
        {
            return new AgentEnrolledTrigger();
        }
    }
}
