/*
 * Carries a template change with both the earlier and the current template. Its kind is fixed to
 * TemplateChanged.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Tasks;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class TemplateChangedTriggerData : ITemplateTriggerData
    {
        #region Public Properties

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.TemplateChanged; }
        }

        /// <summary>
        /// Holds the template before the change, and Template holds it after, so both states travel
        /// in one serialized object.
        /// </summary>
        public TemplatePoco OldTemplate { get; set; }
        public TemplatePoco Template { get; set; }

        #endregion
    }
}
