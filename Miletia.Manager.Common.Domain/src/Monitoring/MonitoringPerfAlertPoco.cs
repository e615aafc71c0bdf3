/*
 * Alert variant for an agent and rule whose results are MonitoringPerfAlertResultPoco entries;
 * unlike MonitoringAlertPoco it has no LocalDateAlert.
 */
using System;
using System.Collections.Generic;

namespace Miletia.Manager.Common.Domain.Monitoring
{
    [Serializable]
    public class MonitoringPerfAlertPoco : Common.Entity, IMonitoringAlertPoco
    {
        #region Public Properties

        public virtual Config.AgentPoco Agent { get; set; }

        public virtual MonitoringRulePoco MonitoringRule { get; set; }

        public virtual DateTime DateAlert { get; set; }

        /// <summary>
        /// Acknolegde (acquittement)
        /// </summary>
        public virtual bool Ack { get; set; }

        public virtual IList<MonitoringPerfAlertResultPoco> AlertResults { get; set; }

        #endregion Public Properties
    }
}
