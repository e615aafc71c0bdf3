/*
 * Data access object for MonitoringLiveDataAlertResultPoco rows keyed by Int32, with only the
 * inherited DaoBase behaviour on the given transaction.
 */
using System;
using NHibernate.Linq;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Repository.Monitoring
{
    public  class DaoMonitoringRuleLiveDataAlertResult : DaoBase<MonitoringLiveDataAlertResultPoco, Int32>
    {   
        public DaoMonitoringRuleLiveDataAlertResult(DaoTransaction transaction) : base(transaction)
	    {        
	    }
    }
}
