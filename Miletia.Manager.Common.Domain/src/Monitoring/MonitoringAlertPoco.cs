/*
 * Alert raised for an agent by a monitoring rule at DateAlert, holding an acknowledgement flag and
 * a list of per-trigger results; shares IMonitoringAlertPoco with MonitoringPerfAlertPoco.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    [Serializable]
    public class MonitoringAlertPoco : Common.Entity, IMonitoringAlertPoco
    {
        #region Public Properties

        public virtual Config.AgentPoco Agent { get; set; }

        public virtual MonitoringRulePoco MonitoringRule { get; set; }

        public virtual DateTime DateAlert { get; set; }

        /// <summary>
        /// Acknolegde (acquittement)
        /// </summary>
        public virtual bool Ack { get; set; }

        public virtual IList<MonitoringAlertResultPoco> AlertResults { get; set; }

        /// <summary>
        /// A second timestamp kept beside DateAlert; nothing here converts one into the other.
        /// </summary>
        public virtual DateTime LocalDateAlert { get; set; }

        #endregion Public Properties
    }
}
