/*
 * Serializable trigger settings for agent enrollment: IsRunNeeded approves every event
 * unconditionally, and RunOnce returns null, so a recipe-wide run produces no trigger data.
 */
using System;
using Miletia.Common.Update;
using Miletia.Dao;
using Miletia.Manager.AutomaticPolicies.TriggersData;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class AgentEnrolledTrigger : ITriggerSettings<AgentEnrolledTriggerData>, IUpdatedTrigger
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref AgentEnrolledTriggerData triggerResult)
        {
            return true;
        }

        public AgentEnrolledTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
