/*
 * Carries a newly created template with a recipe id and Hidden flag. Its kind is always
 * TemplateCreated, set by a getter-only property that is never serialized.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Tasks;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class TemplateCreatedTriggerData : ITemplateTriggerData
    {
        #region Public Properties

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.TemplateCreated; }
        }

        public TemplatePoco Template { get; set; }

        #endregion
    }
}
