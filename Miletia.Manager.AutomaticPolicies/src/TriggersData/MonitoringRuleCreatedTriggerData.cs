/*
 * Carries a newly created monitoring rule with a recipe id and Hidden flag. Its kind is always
 * MonitoringRuleCreated, through a getter-only property.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Monitoring;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class MonitoringRuleCreatedTriggerData : IMonitoringRuleTriggerData
    {
        #region Public Properties

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.MonitoringRuleCreated; }
        }

        /// <summary>
        /// This stays null until a caller assigns it.
        /// </summary>
        public MonitoringRulePoco MonitoringRule { get; set; }

        #endregion
    }
}
