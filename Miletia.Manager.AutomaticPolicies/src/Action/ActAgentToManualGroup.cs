/*
 * Keeps the group id of an older agent-to-manual-group action so it can be upgraded: Update copies
 * GroupId into a new AgentToManualGroupAction, and running this type directly yields no command.
 */
namespace Miletia.Manager.AutomaticPolicies.Action
{
    using System;
    using Manager.Common.Domain.AutomaticPolicies;
    using Manager.Common.Domain.Tasks;
    using Miletia.Common.AutomaticPolicies;
    using Miletia.Dao;

    /// <summary>
    /// The true flag makes any compiled reference to this type an error rather than a warning.
    /// </summary>
    [Serializable, Obsolete("Use " + nameof(AgentToManualGroupAction), true)]
    public class ActAgentToManualGroup : IActionSettings, IUpdatableAction
    {
        #region Properties
        public int GroupId { get; set; }
        #endregion

        #region Methods
        public CommandPoco RunAction(RecipePoco recipe, ITriggerData triggerData, DaoTransaction transaction)
        {
            return null;
        }

        public IUpdatedAction Update()
        {
            return new AgentToManualGroupAction
            {
                GroupId = GroupId
            };
        }
        #endregion
    }
}
