/*
 * Pairs one condition trigger with its typed MonitoringAlertResult.
 */
using System;
using Miletia.Common.Models;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    [Serializable]
    public class MonitoringAlertResultPoco : Common.Entity
    {
        public virtual ConditionTriggerPoco ConditionTrigger { get; set; }

        public virtual MonitoringAlertResult Result { get; set; }
    }
}
