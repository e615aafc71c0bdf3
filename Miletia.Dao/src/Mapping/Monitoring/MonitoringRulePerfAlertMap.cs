/*
 * Maps two parallel alert tables: perf alerts and alerts. Each has an ack flag, a date, an agent,
 * a monitoring rule and a lazily loaded list of result rows. Each result stores a Result value
 * through CustomSerializable and links to one condition trigger, so the chain is alert, then
 * result, then condition trigger.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Mapping.Monitoring
{
  #region MonitoringRulePerfAlertMap

  internal sealed class MonitoringRulePerfAlertMap : ClassMap<MonitoringPerfAlertPoco>
  {
    private const string suffixe = "monitoring_rule_perf_alert";

    public MonitoringRulePerfAlertMap()
    {
      Table("wp_monitoring_rule_perf_alert"); 

      Id(x => x.Id);
      Map(x => x.Ack);
      Map(x => x.DateAlert).CustomDateTime();

      // Cascade.All on both references passes saves and deletes from the alert on to its agent and
      // monitoring rule.
      References(x => x.Agent)
          .Column("Agent_Id")
          .Cascade.All();

      References(x => x.MonitoringRule)
          .Column("MonitoringRule_Id")
          .Cascade.All();

      // The collection is not Inverse, so the alert writes monitoring_rule_perf_alert_Id into each
      // result row. AllDeleteOrphan deletes a result row once it is removed from AlertResults.
      HasMany(l => l.AlertResults)
          .KeyColumn("monitoring_rule_perf_alert_Id")
          .Cascade.AllDeleteOrphan()
          .LazyLoad();
    }
  }

  #endregion

  #region MonitoringRulePerfAlertResultMap

  internal sealed class MonitoringRulePerfAlertResultMap : ClassMap<MonitoringPerfAlertResultPoco>
  {
    private const string suffixe = "monitoring_rule_perf_alert_result";

    public MonitoringRulePerfAlertResultMap()
    {
      Table("wp_monitoring_rule_perf_alert_result"); 

      Id(x => x.Id); 

      Map(x => x.Result).CustomSerializable();

      // Cascade.All makes saving or deleting a result also save or delete its condition trigger.
      References(x => x.ConditionTrigger)
          .Column("ConditionTrigger_Id")
          .Cascade.All();
    }
  }

  #endregion

  #region MonitoringRuleAlertResultMap

  internal sealed class MonitoringRuleAlertResultMap : ClassMap<MonitoringAlertResultPoco>
  {
    private const string suffixe = "monitoring_rule_alert_result";

    public MonitoringRuleAlertResultMap()
    {
      Table("wp_monitoring_rule_alert_result"); 

      Id(x => x.Id); 

      Map(x => x.Result).CustomSerializable();

      References(x => x.ConditionTrigger)
          .Column("ConditionTrigger_Id")
          .Cascade.All();
    }
  }

  #endregion

  #region MonitoringRuleAlertMap

  /// <summary>
  ///   Table qui contient les alertes
  /// </summary>
  internal sealed class MonitoringRuleAlertMap : ClassMap<MonitoringAlertPoco>
  {
    private const string suffixe = "monitoring_rule_alert";

    public MonitoringRuleAlertMap()
    {
      Table("wp_monitoring_rule_alert"); 

      Id(x => x.Id);
      Map(x => x.Ack);
      // Unlike the perf alert's CustomDateTime, both date columns here go through AsUtcDateTime.
      Map(x => x.DateAlert).AsUtcDateTime();
      Map(x => x.LocalDateAlert).AsUtcDateTime();

      References(x => x.Agent)
          .Column("Agent_Id")
          .Cascade.All();

      References(x => x.MonitoringRule)
          .Column("MonitoringRule_Id")
          .Cascade.All();

      // This works like the perf alert list, keyed by monitoring_rule_alert_Id. Results removed
      // from the collection are deleted.
      HasMany(l => l.AlertResults)
          .KeyColumn("monitoring_rule_alert_Id")
          .Cascade.AllDeleteOrphan()
          .LazyLoad();
    }
  }

  #endregion
}
