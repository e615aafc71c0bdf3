/*
 * Holds one query that reads perf alerts for a given monitoring rule through the session inherited
 * from DaoBase and sorts them by alert date.
 */
using System;
using Miletia.Manager.Common.Domain.Monitoring;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Config;
using NHibernate.Linq;

namespace Miletia.Dao.Repository.Monitoring
{
    public class DaoMonitoringRuleLiveDataAlert : DaoBase<MonitoringLiveDataAlertPoco, Int32>
    {
        public DaoMonitoringRuleLiveDataAlert(DaoTransaction transaction) : base(transaction)
        {
        }

        /// <summary>
        /// Returns every perf alert of the rule, newest first, with no limit on how many.
        /// </summary>
        public IList<MonitoringPerfAlertPoco> GetRecentFromRule(MonitoringRulePoco monitoringRulePoco)
        {
            // Desc applies to the OrderBy on DateAlert just before it. The rule restriction
            // compares entity references, which NHibernate turns into a match on the rule's
            // identifier.
            return base.session.QueryOver<MonitoringPerfAlertPoco>()
                .Where(m => m.MonitoringRule == monitoringRulePoco)
                .OrderBy(m => m.DateAlert)
                .Desc
                .List<MonitoringPerfAlertPoco>();
        }
    }
}
