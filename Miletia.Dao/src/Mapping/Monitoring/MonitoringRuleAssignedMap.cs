/*
 * Maps the assignment of a monitoring rule to an agent onto wp_monitoring_rule_assigned.
 */
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Identity.ReadOnly;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Mapping.Monitoring
{
    internal sealed class MonitoringRuleAssignedMap : ClassMap<MonitoringRuleAssignedPoco>
    {
        private const string suffixe = "monitoring_rule_assigned";
        public MonitoringRuleAssignedMap() {
            Table("wp_monitoring_rule_assigned");
            // The key is the pair Agent_Id and MonitoringRule_Id, so a given rule is assigned to
            // an agent at most once. Removed flags the assignment without deleting its row.
            CompositeId()
                .KeyReference(x => x.Agent, "Agent_Id")
                .KeyReference(x => x.MonitoringRule, "MonitoringRule_Id");

            Map(x => x.Removed);
        }
    }
}
