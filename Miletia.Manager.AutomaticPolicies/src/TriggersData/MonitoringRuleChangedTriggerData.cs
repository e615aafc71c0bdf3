/*
 * Carries a monitoring rule change with both the earlier and the current rule. Its kind is fixed
 * to MonitoringRuleChanged.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.Monitoring;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class MonitoringRuleChangedTriggerData : IMonitoringRuleTriggerData
    {
        #region Public Properties

        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.MonitoringRuleChanged; }
        }

        /// <summary>
        /// Holds the rule before the change, and MonitoringRule holds it after. Either may be null,
        /// since nothing here sets them.
        /// </summary>
        public MonitoringRulePoco OldMonitoringRule { get; set; }
        public MonitoringRulePoco MonitoringRule { get; set; }

        #endregion
    }
}
