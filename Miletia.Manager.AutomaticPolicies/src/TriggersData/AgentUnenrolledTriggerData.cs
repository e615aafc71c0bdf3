/*
 * Records the agent in an unenrolment event, with the recipe id and Hidden flag. The trigger kind
 * is always AgentUnenrolled.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Config;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class AgentUnenrolledTriggerData : IAgentTriggerData
    {
        #region Public Properties

        public int RecipeId { get; set; }
        /// <summary>
        /// Stays false unless set, because this class has no constructor.
        /// </summary>
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.AgentUnenrolled; }
        }

        public AgentPoco Agent { get; set; }

        #endregion
    }
}
