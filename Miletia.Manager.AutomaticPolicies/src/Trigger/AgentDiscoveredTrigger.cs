/*
 * Trigger settings for discovered agents that approve a run for every event, and whose RunOnce
 * returns null, so a recipe-wide run yields no data.
 */
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.AutomaticPolicies.TriggersData;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    public class AgentDiscoveredTrigger : ITriggerSettings<AgentDiscoveredTriggerData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref AgentDiscoveredTriggerData triggerResult)
        {
            return true;
        }

        public AgentDiscoveredTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
