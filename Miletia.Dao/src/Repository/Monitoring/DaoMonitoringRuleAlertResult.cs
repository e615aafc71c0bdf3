/*
 * Repository for alert result records, inheriting all data access from DaoBase.
 */
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Repository.Monitoring
{
	public class DaoMonitoringRuleAlertResult : DaoBase<MonitoringAlertResultPoco, int>
	{
		public DaoMonitoringRuleAlertResult(DaoTransaction transaction)
			: base(transaction) { }
	}
}
