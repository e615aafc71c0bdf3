/*
 * Maps custom field values that belong to an agent, as rows of the shared value table with a
 * lazily loaded agent.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.CustomField;

namespace Miletia.Dao.Mapping.Inventory.CustomField
{
    internal sealed class CustomFieldAgentMap : SubclassMap<CustomFieldAgentPoco>
    {
        public CustomFieldAgentMap()
        {
            // Written to the Type column declared in CustomFieldValueMap; rows holding this text
            // load as agent values.
            DiscriminatorValue("CustomFieldAgentPoco");
            References(x => x.Agent).LazyLoad();
        }
    }
}
