/*
 * Maps one result of a live-data alert to wp_monitoring_rule_livedata_alert_result, holding the
 * result text and the condition trigger it came from.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Mapping.Monitoring
{
    internal sealed class MonitoringRuleLiveDataAlertResultMap : ClassMap<MonitoringLiveDataAlertResultPoco>
    {

        private const string suffixe = "monitoring_rule_livedata_alert_result";

        public MonitoringRuleLiveDataAlertResultMap()
        {
            Table("wp_monitoring_rule_livedata_alert_result");
            Id(x => x.Id);
            Map(x => x.Result).Length(4001);
            // Saving or deleting a result cascades to the referenced trigger.
            References(x => x.ConditionTrigger).Column("ConditionTrigger_Id").Cascade.All();
        }
    }
}
