/*
 * Reads agents from wp_agent without writing them, exposing the group, IP address, removal,
 * licence and enrollment state, plus each agent's custom field values keyed by Agent_id.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.CustomField;

namespace Miletia.Dao.Mapping.Inventory.CustomField
{
    internal sealed class CustomFieldTableMap : ClassMap<CustomFieldTablePoco>
    {
        public CustomFieldTableMap()
        {
            ReadOnly();
            Table("wp_agent");
            
            // HasOne with no key joins on the primary key, so the view row shares the agent's Id.
            HasOne(x => x.AgentGroupView);

            Id(x => x.Id);

            References(x => x.Group).Column("Group_Id");

            Map(x => x.IpAddress);

            HasMany(x => x.AgentCustomField)
                .KeyColumn("Agent_id");

            Map(x => x.Removed);
            Map(x => x.Licence);
            Map(x => x.EnrollementState);
        }
    }
}
