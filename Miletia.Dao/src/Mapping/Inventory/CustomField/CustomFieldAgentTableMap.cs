/*
 * Reads the custom field value table again as flat rows, exposing the field and file ids as plain
 * numbers instead of loaded references.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.CustomField;

namespace Miletia.Dao.Mapping.Inventory.CustomField
{
    internal sealed class CustomFieldAgentTableMap : ClassMap<CustomFieldAgentTablePoco>
    {
        public CustomFieldAgentTableMap()
        {
            // The entity is immutable, so changes are not flushed; writes to this table go through
            // CustomFieldValueMap.
            ReadOnly();
            Table(CustomFieldValueMap.TABLE_NAME);
            Id(x => x.Id).Column("Id");
            Map(x => x.Value).Column("Value");
            Map(x => x.CustomFieldId).Column("CustomField_id");
            Map(x => x.FileId).Column("CustomFieldFilePoco_id");
        }
    }
}
