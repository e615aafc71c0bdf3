/*
 * Maps monitoring rules onto wp_monitoring_rule, together with their template, condition triggers
 * and granted groups, each with its own cascade.
 */
using System.Linq;
using FluentNHibernate.Mapping;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Dao.Mapping.Monitoring
{
    internal sealed class MonitoringRuleMap : ClassMap<MonitoringRulePoco>
    {
        internal const string suffixe = "monitoring_rule";
        public MonitoringRuleMap() {
            Table("wp_monitoring_rule");      
            Id(x => x.Id);

            // Guid is required and unique. It is stored through StringBackedGuidUserType and gives
            // each rule a second identifier beside the numeric Id.
            Map(x => x.Guid).CustomType<StringBackedGuidUserType>().Not.Nullable().Unique();
            Map(x => x.Name);
            SchemaUtils.CustomDateTime(Map(x => x.DateStart));
            Map(x => x.Enabled);
            Map(x => x.AlertLevel);
            Map(x => x.TypeAlert);
            Map(x => x.FrequencyValue); 
            Map(x => x.FrequencyUnit);
            Map(x => x.DeviceFailureFrequencyUnit);
            Map(x => x.DeviceFailureFrequencyValue);
            Map(x => x.Removed);
            Map(x => x.Md5Hash);
            Map(x => x.EvaluateOr);
            Map(x => x.GlpiOnOpening);
            Map(x => x.GlpiOnClosing);
            SchemaUtils.CustomDateTime(Map(x => x.ExpirationTime));
            // Cascade.All saves and deletes the template along with the rule.
            References(x => x.Template).Column("Template_Id").Cascade.All();
            // Triggers are keyed by monitoring_rule_Id and loaded on first access. They are
            // deleted once removed from the collection or when the rule is deleted.
            HasMany(l => l.ConditionTriggers).KeyColumn("monitoring_rule_Id").Cascade.AllDeleteOrphan().LazyLoad();
            // SaveUpdate persists new or changed groups with the rule but never deletes them.
            // Deleting a rule drops only its wp_rules_groups_granted rows.
            HasManyToMany(x => x.GroupsGranted).Table("wp_rules_groups_granted").ParentKeyColumn("monitoring_rule_id").ChildKeyColumn("group_manual_id").Cascade.SaveUpdate();
            
        }
    }
}
