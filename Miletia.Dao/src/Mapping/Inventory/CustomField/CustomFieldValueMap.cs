/*
 * Maps every custom field value to wp_custom_field_values as one table per hierarchy, with a
 * value, its field and a file on each row.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.CustomField;

namespace Miletia.Dao.Mapping.Inventory.CustomField
{
    public class CustomFieldValueMap : ClassMap<CustomFieldValuePoco>
    {
        private const string Suffix = "custom_field_values";
        /// <summary>
        /// Also used by CustomFieldAgentTableMap, which reads the same table read-only.
        /// </summary>
        internal const string TABLE_NAME = "wp_" + Suffix;

        public CustomFieldValueMap()
        {
            Table(TABLE_NAME);

            Id(x => x.Id);

            // The subclasses write CustomFieldAgentPoco or CustomFieldGroupPoco here, and a row
            // without a type is rejected.
            DiscriminateSubClassesOnColumn("Type").Not.Nullable();


            References(x=>x.CustomField).LazyLoad();

            Map(x => x.Value);

            References(x=>x.File);
        }
    }
}
