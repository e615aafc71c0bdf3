/*
 * Obsolete agent-in-group settings; the Obsolete attribute with error set makes any compile-time
 * reference an error. IsRunNeeded and RunOnce always return false. Update copies
 * ManualGroupWatchedId, WithSubGroup and ManualGroupWatched into a new AgentInGroupTrigger.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Common.Update;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    [Obsolete("", true)]
    public class TrigAgentInGroup : ITriggerSettings, IUpdatableTrigger
    {
        public int ManualGroupWatchedId { get; set; }
        public bool WithSubGroup { get; set; }
        public GroupManual ManualGroupWatched { get; set; }

        public bool IsRunNeeded(ref object[] args)
        {
            return false;
        }

        public bool RunOnce(IActionSettings actionSettings, int recipeId)
        {
            return false;
        }

        /// <summary>
        /// The copied group object is replaced whenever AgentInGroupTrigger.IsRunNeeded reloads
        /// GroupWatched from the copied id.
        /// </summary>
        public IUpdatedTrigger Update()
        {
            AgentInGroupTrigger trigger = new AgentInGroupTrigger()
            {
                GroupWatched = this.ManualGroupWatched,
                GroupWatchedId = this.ManualGroupWatchedId,
                WithSubGroup = this.WithSubGroup,
            };
            return trigger;
        }
    }
}
