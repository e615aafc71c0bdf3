/*
 * Maps GroupManual into wp_group_manual as a tree node with a parent, children, a nullable level,
 * settings and custom fields.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Groups;

using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Mapping.Groups
{
	internal sealed class GroupManualMap : SubclassMap<GroupManual>
	{
		internal const string suffixe = "group_manual";

		public GroupManualMap()
		{
			Table("wp_group_manual");
			// Only deletes cascade to Childs, so saving a group does not save children newly added
			// to it.
			HasMany(l => l.Childs).KeyColumn("group_manual_Id").Cascade.Delete();
			References(o => o.Parent).Column("GroupParent_Id");
			SchemaUtils.AsNullableInt(Map(x => x.Level));

			// Both lists are inverse: the child side holds the key, so adding to them alone writes
			// nothing.
			HasMany(x => x.Settings).Inverse().AsBag().LazyLoad();
			HasMany(x => x.CustomFields).Inverse().LazyLoad();
		}
	}
}
