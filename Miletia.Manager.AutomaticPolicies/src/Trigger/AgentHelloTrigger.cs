/*
 * Serializable trigger settings for agent hello messages: a run is needed only when the agent
 * carried in the trigger data is in the Enrolled state. RunOnce returns null, so no recipe-wide
 * data is produced.
 */
using System;
using Miletia.Common.Update;
using Miletia.Dao;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class AgentHelloTrigger : ITriggerSettings<AgentHelloTriggerData>, IUpdatedTrigger
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref AgentHelloTriggerData triggerResult)
        {
            return triggerResult.Agent.EnrollementState == EnrollementState.Enrolled;
        }

        public AgentHelloTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
