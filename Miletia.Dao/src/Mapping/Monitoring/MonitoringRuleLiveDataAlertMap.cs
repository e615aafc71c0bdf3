/*
 * Maps live-data monitoring alerts to wp_monitoring_rule_livedata_alert, linking each alert to its
 * agent, its rule and a lazily loaded set of result rows.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Mapping.Monitoring
{
    internal sealed class MonitoringRuleLiveDataAlertMap : ClassMap<MonitoringLiveDataAlertPoco>
    {

        private const string suffixe = "monitoring_rule_livedata_alert";

        public MonitoringRuleLiveDataAlertMap()
        {
            Table("wp_monitoring_rule_livedata_alert");
            Id(x => x.Id);
            Map(x => x.Ack);
            SchemaUtils.CustomDateTime(Map(x => x.DateAlert));
            References(x => x.Agent).Column("Agent_Id").Cascade.All();
            References(x => x.MonitoringRule).Column("MonitoringRule_Id").Cascade.All();
            // Results are joined through the alert's Id in their foreign key column, and removing
            // a result from the collection deletes its row.
            HasMany(l => l.AlertResults).KeyColumn("monitoring_rule_livedata_alert_Id").Cascade.AllDeleteOrphan().LazyLoad();
        }
    }
}
