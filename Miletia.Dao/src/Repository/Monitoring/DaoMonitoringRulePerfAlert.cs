/*
 * Queries and deletes performance alert records through the NHibernate session inherited from
 * DaoBase. Counting and listing filter by acknowledgement or by owning rule, and the per-rule
 * methods log failures instead of throwing. Deletion runs raw SQL in a fixed order, result rows
 * before alerts, and reports both row counts through out parameters.
 */
using Miletia.Common.Monitoring;
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Logging;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Repository.Monitoring
{
	public class DaoMonitoringRulePerfAlert : DaoBase<MonitoringPerfAlertPoco, int>
	{
		#region Public Constructors and Destructors

		public DaoMonitoringRulePerfAlert(DaoTransaction transaction, ILogger logger)
			: base(transaction, logger) { }

		public DaoMonitoringRulePerfAlert(DaoTransaction transaction)
			: base(transaction) { }

		#endregion

		#region Public Methods and Operators

		/// <summary>
		/// Counts every alert whose Ack flag is false, across all rules.
		/// </summary>
		public int CountAlertNonAck()
		{
			return this.session.QueryOver<MonitoringPerfAlertPoco>()
				.WhereNot(t => t.Ack)
				.RowCount();
		}

		public IList<MonitoringPerfAlertPoco> GetRecentFromRule(MonitoringRulePoco monitoringRulePoco)
		{
			// Newest first by DateAlert; the whole list is returned with no row limit.
			return this.session.QueryOver<MonitoringPerfAlertPoco>()
				.Where(m => m.MonitoringRule == monitoringRulePoco)
				.OrderBy( m => m.DateAlert).Desc
				.List();
		} 

		public int CountAllForRule(MonitoringRulePoco monitoringRule)
		{
			var result = 0;

			try
			{
				result = this.session.QueryOver<MonitoringPerfAlertPoco>()
				.Where(x => x.MonitoringRule == monitoringRule)
				.RowCount();
			}
			catch (Exception e)
			{
				// Logged, not rethrown, so a failed query reads as zero alerts.
				Logger.GetLogger(this).Error("Error during retrieving performance alerts !", e);
			}

			return result;
		}


		public IList<MonitoringPerfAlertPoco> GetAllForRule(MonitoringRulePoco monitoringRule)
		{
			IList<MonitoringPerfAlertPoco> result = null;

			try
			{
				result = this.session.QueryOver<MonitoringPerfAlertPoco>()
				.Where(x => x.MonitoringRule == monitoringRule)
				.List();
			}
			catch (Exception e)
			{
				Logger.GetLogger(this).Error("Error during retrieving performance alerts !", e);
			}

			// Null means the query failed, unlike an empty list for a rule with no alerts.
			return result;
		}


		public void DeleteAllForMonitoringRule(int monitoringRuleId, out long alertResultsDeleted, out long alertsDeleted)
		{
			try
			{
				var querySqlId =
					"SELECT Id from wp_monitoring_rule_perf_alert WHERE MonitoringRule_Id = " + monitoringRuleId;

				// Result rows go first because their monitoring_rule_perf_alert_Id column points
				// at the alert Ids the second statement removes.
				var querySqlIdAlertResult =
					"DELETE FROM wp_monitoring_rule_perf_alert_result WHERE monitoring_rule_perf_alert_Id IN (" + querySqlId +
					");";

				var sqlQueryAlertResult = this.session.CreateSQLQuery(querySqlIdAlertResult);

				alertResultsDeleted = sqlQueryAlertResult.ExecuteUpdate();

				var querySql = "DELETE FROM wp_monitoring_rule_perf_alert WHERE MonitoringRule_Id = " + monitoringRuleId + ";";

				var sqlQuery = this.session.CreateSQLQuery(querySql);

				alertsDeleted = sqlQuery.ExecuteUpdate();

			}
			catch (Exception e)
			{
				var message = string.Format("Error during deleting performance alert for the monitoring rule with id : {0} !", monitoringRuleId);

				this.logger.Error(message, e);

				// Out parameters must be set on every path; after any failure both report 0, even
				// if the first delete had already run.
				alertResultsDeleted = 0;
				alertsDeleted = 0;
			}
		}

		public void CountAlertNonAckDetails(out int alertHigh, out int alertNormal, out int alertLow)
		{
			alertHigh = 0;
			alertNormal = 0;
			alertLow = 0;
			MonitoringRulePoco rule = null;
			// Joins unacknowledged alerts to performance-type rules and returns one [AlertLevel,
			// count] row per level.
			var counts = this.session.QueryOver<MonitoringPerfAlertPoco>()
				.WhereNot(x => x.Ack)
				.JoinAlias(b => b.MonitoringRule, () => rule)
				.Where(() => rule.TypeAlert == MonitorRuleTypeAlert.Performance)
				.SelectList(
					list =>
						list.SelectGroup(() => rule.AlertLevel)
							.SelectCount(() => rule.AlertLevel))
				.OrderBy(() => rule.AlertLevel)
				.Asc.List<object[]>();

			foreach (var count in counts)
			{
				if (!(count[0] is MonitorRuleAlertLevel))
				{
					continue;
				}

				// Levels with no row stay 0: rows [High, 3] and [Low, 1] give high 3, normal 0,
				// low 1.
				switch ((MonitorRuleAlertLevel)count[0])
				{
					case MonitorRuleAlertLevel.Normal:
						alertNormal = (int)count[1];
						break;
					case MonitorRuleAlertLevel.High:
						alertHigh = (int)count[1];
						break;
					case MonitorRuleAlertLevel.Low:
						alertLow = (int)count[1];
						break;
				}
			}
		}
		#endregion
	}
}
