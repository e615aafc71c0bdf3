/*
 * Keeps the template id of an older play-template action so it can be upgraded: Update copies
 * TemplateId into a new ExecuteTemplateAction, and running this type directly returns null instead
 * of a command.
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
    [Serializable, Obsolete("Use " + nameof(ExecuteTemplateAction), true)]
    public class ActPlayTemplate : IActionSettings, IUpdatableAction, Miletia.Common.Update.IUpdatableObject<IUpdatedAction>
    {
        #region Properties
        public int TemplateId { get; set; }
        #endregion

        #region Methods
        public CommandPoco RunAction(RecipePoco recipe, ITriggerData triggerData, DaoTransaction transaction)
        {
            return null;
        }

        public IUpdatedAction Update()
        {
            return new ExecuteTemplateAction
            {
                TemplateId = TemplateId
            };
        }
        #endregion
    }
}
