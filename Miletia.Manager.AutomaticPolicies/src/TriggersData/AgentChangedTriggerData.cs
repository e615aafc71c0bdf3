/*
 * Carries the details of an agent change: the agent before and after, a recipe id and a watched
 * value. Its trigger kind is always AgentChanged, because the getter has no setter.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class AgentChangedTriggerData : IAgentTriggerData
    {
        public AgentPoco OldAgent { get; set; }
        public AgentPoco Agent { get; set; }
        public int RecipeId { get; set; }
        public bool Hidden { get; set; }
        public TriggerType TriggerType
        {
            get { return TriggerType.AgentChanged; }
        }
        public string ValueToWatch { get; set; }
        public AgentChangedTriggerData()
        {
            // Hidden starts as true here. Classes in this folder that have no constructor leave it
            // at the bool default of false.
            Hidden = true;
        }
    }
}
