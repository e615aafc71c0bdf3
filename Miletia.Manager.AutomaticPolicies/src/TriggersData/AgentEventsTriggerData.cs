/*
 * Holds the trigger data carried by agent discovery, enrollment and hello events. Each class holds
 * the recipe id, a Hidden flag and the agent. Each reports a fixed TriggerType: CreatesObject for
 * discovery, Enrolled for enrollment and Hello for hello.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class AgentDiscoveredTriggerData : IAgentTriggerData
    {
        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.CreatesObject; }
        }

        public AgentPoco Agent { get; set; }
    }

    [Serializable]
    public class AgentEnrolledTriggerData : IAgentTriggerData
    {
        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.Enrolled; }
        }

        public AgentPoco Agent { get; set; }
    }

    [Serializable]
    public class AgentHelloTriggerData : IAgentTriggerData
    {
        /// <summary>
        /// Hello data starts hidden, while the other two classes leave Hidden false until it is
        /// set.
        /// </summary>
        public AgentHelloTriggerData()
        {
            Hidden = true;
        }

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.Hello; }
        }

        public AgentPoco Agent { get; set; }
    }
}
