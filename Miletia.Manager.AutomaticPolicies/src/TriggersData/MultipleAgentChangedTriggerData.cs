/*
 * Carries a change that affects several agents at once, with a watched value and an optional
 * target group id. Its constructor sets it hidden, gives it an empty agent list and sets the group
 * id to the no-group value.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using System;
using System.Collections.Generic;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public  class MultipleAgentChangedTriggerData : IMultipleAgentTriggerData
    {
        /// <summary>
        /// TargetGroupId holds -2 from construction until a caller assigns a real group id.
        /// </summary>
        public const int NoTargetGroup = -2;
        public int RecipeId { get; set; }
        public bool Hidden { get; set; }
        public int TargetGroupId { get; set; }

        public TriggerType TriggerType
        {
            // Reports AgentChanged, the same kind as the single-agent AgentChangedTriggerData.
            get { return TriggerType.AgentChanged; }
        }

        public string ValueToWatch { get; set; }
        public IList<AgentPoco> AgentsList { get; set; }

        public MultipleAgentChangedTriggerData()
        {
            Hidden = true;
            AgentsList = new List<AgentPoco>();
            TargetGroupId = NoTargetGroup;
        }
    }
}
