/*
 * Maps custom field definitions to wp_custom_field, with a required name, a type, a description, a
 * removed flag, a creation date and the groups granted to the field through a join table.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Mapping.Inventory.CustomField
{
    internal sealed class CustomFieldMap : ClassMap<CustomFieldPoco>
    {
        private const string Suffix = "custom_field";
        /// <summary>
        /// Evaluates to "wp_custom_field".
        /// </summary>
        internal const string TABLE_NAME = "wp_" + Suffix;

        public CustomFieldMap()
        {
            Table(TABLE_NAME);
            Id(x => x.Id);

            Map(x => x.CustomFieldName).Not.Nullable();
            Map(x => x.CustomFieldType);
            Map(x => x.Description);
            // Schema generation creates index custom_field_removed_index on this column.
            Map(x => x.Removed).Index("custom_field_removed_index");
            Map(x => x.CreateDate);

            // SaveUpdate saves or updates granted groups along with the field, but deleting the
            // field leaves them in place.
            HasManyToMany(x => x.GroupsGranted)
                .Table("wp_custom_field_groups_granted")
                .ParentKeyColumn("custom_field_id")
                .ChildKeyColumn("group_manual_id")
                .Cascade.SaveUpdate();
        }
    }
}
