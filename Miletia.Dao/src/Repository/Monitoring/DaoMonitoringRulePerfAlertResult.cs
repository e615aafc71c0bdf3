/*
 * Repository for performance alert result records; all behavior comes from DaoBase.
 */
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Repository.Monitoring
{
	public class DaoMonitoringRulePerfAlertResult : DaoBase<MonitoringPerfAlertResultPoco, int>
	{
		public DaoMonitoringRulePerfAlertResult(DaoTransaction transaction)
			: base(transaction) { }
	}
}
