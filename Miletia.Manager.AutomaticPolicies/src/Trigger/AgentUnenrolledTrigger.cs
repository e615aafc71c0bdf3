/*
 * Lets every agent-unenrollment event through: IsRunNeeded returns true without reading the
 * transaction or the trigger data. RunOnce returns null, so this trigger offers no one-off run for
 * a recipe.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Dao;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class AgentUnenrolledTrigger : ITriggerSettings<AgentUnenrolledTriggerData>
    {
       
        public bool IsRunNeeded(DaoTransaction transaction, ref AgentUnenrolledTriggerData triggerResult)
        {
            return true;
        }

        public AgentUnenrolledTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
