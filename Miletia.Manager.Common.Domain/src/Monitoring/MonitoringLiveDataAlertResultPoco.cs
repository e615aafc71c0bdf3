/*
 * Pairs one condition trigger with its result text, as one entry of an alert's AlertResults list.
 */
using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    [Serializable]
    public class MonitoringLiveDataAlertResultPoco : Entity
    {
        public virtual ConditionTriggerPoco ConditionTrigger{get;set;}
        public virtual string Result { get; set; }
    }
}
