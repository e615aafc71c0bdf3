/*
 * Filters incident events by monitoring rule. IsRunNeeded takes any trigger data and returns true
 * unless the data is an incident and MonitoringRule is set. In that case the incident's rule id
 * must equal MonitoringRule.Id. RunOnce returns null.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Common.Update;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class IncidentTrigger : ITriggerSettings<IIncidentTriggerData, IIncidentTriggerData>, IUpdatedTrigger
    {
        public MonitoringRulePoco MonitoringRule { get; set; }

        public bool IsRunNeeded<V>(DaoTransaction transaction, ref V triggerData) where V : class, ITriggerData
        {
            bool result = true;

            if (triggerData is IIncidentTriggerData)
            {
                IIncidentTriggerData incidentTriggerData = triggerData as IIncidentTriggerData;

                // A null MonitoringRule matches incidents from every rule.
                if (MonitoringRule != null)
                {
                    result = incidentTriggerData.Incident.MonitoringRule.Id == MonitoringRule.Id;
                }
            }

            return result;
        }

        public IIncidentTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
