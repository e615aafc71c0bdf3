/*
 * Records one alert on an agent under a monitoring rule, with its time, an acknowledgement flag
 * and its per-condition results, and exposes them through IMonitoringAlertPoco.
 */
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    [Serializable]
    public class MonitoringLiveDataAlertPoco : Entity, IMonitoringAlertPoco
    {
        public virtual AgentPoco Agent { get; set; }
        public virtual MonitoringRulePoco MonitoringRule { get; set; }
        public virtual DateTime DateAlert { get; set; }
        public virtual bool Ack { get; set; }
        /// <summary>
        /// AlertResults is null until assigned, not an empty list.
        /// </summary>
        public virtual IList<MonitoringLiveDataAlertResultPoco> AlertResults { get; set; } 
    }
}
