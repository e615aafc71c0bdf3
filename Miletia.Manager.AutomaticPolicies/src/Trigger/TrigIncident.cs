/*
 * Obsolete incident trigger: IsRunNeeded and RunOnce always return false. Update builds an
 * IncidentTrigger carrying the same MonitoringRule, so incidents are still filtered by that rule
 * after conversion. A null rule becomes a trigger that accepts every incident.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Common.Update;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    [Obsolete("", true)]
    public class TrigIncident : ITriggerSettings, IUpdatableTrigger
    {
        public MonitoringRulePoco MonitoringRule { get; set; }  

        public bool IsRunNeeded(ref object[] args)
        {
            return false;
        }

        public bool RunOnce(IActionSettings action, int recipeId)
        {
            return false;
        }

        public IUpdatedTrigger Update()
        {
            IncidentTrigger trigger = new IncidentTrigger();
            trigger.MonitoringRule = this.MonitoringRule;
            return trigger;
        }
    }
}
