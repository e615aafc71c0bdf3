/*
 * Holds data for agents and a target group, an int-keyed map of current groups, and flags for
 * one-time runs and automatic moves. Its kind is fixed to AgentInGroup and has no backing field,
 * so it is never serialized.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class AgentInGroupTriggerData: IMultipleAgentTriggerData
    {
        public int RecipeId { get; set; }
        public bool Hidden { get; set; }
        public bool RunOnce { get; set; }
        public bool AutomaticMove { get; set; }
        public TriggerType TriggerType => TriggerType.AgentInGroup;
        public IList<AgentPoco> AgentsList { get; set; }
        public GroupManual TargetGroup { get; set; }
        public IDictionary<int,GroupManual> AgentCurrentGroupDictionary { get; set; }

        public AgentInGroupTriggerData()
        {
            // Both collections start empty rather than null, so callers can add to them at once.
            // The public setters can still replace them with null.
            AgentsList = new List<AgentPoco>();
            AgentCurrentGroupDictionary = new Dictionary<int, GroupManual>();
        }
    }
}
