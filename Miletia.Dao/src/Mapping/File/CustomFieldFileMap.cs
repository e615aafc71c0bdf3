/*
 * Stores the custom-field file subclass in table wp_file_customfield and adds a lazy collection of
 * the agent custom field values tied to the file.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.CustomField;

namespace Miletia.Dao.Mapping.File
{
    using Miletia.Manager.Common.Domain.Tasks;

    internal sealed class CustomFieldFileMap : SubclassMap<CustomFieldFilePoco>
    {
        private const string suffixe = "file_customfield";

        public CustomFieldFileMap()
        {
            Table("wp_file_customfield");
            // With no KeyColumn given, Fluent's default key name applies (parent type plus "_id"),
            // which gives the CustomFieldFilePoco_id column read in CustomFieldAgentTableMap.
            HasMany(x => x.CustomFieldsAgent).Cascade.None().LazyLoad();
        }
    }
}
