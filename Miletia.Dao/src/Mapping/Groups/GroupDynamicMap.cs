/*
 * Maps GroupDynamic into wp_group_dynamic with a single parent reference, stored in GroupParent_Id
 * and loaded eagerly.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Mapping.Groups
{
	internal sealed class GroupDynamicMap : SubclassMap<GroupDynamic>
	{
		private const string suffixe = "group_dynamic";

		public GroupDynamicMap()
		{
			Table("wp_group_dynamic");
            References(o => o.Parent).Column("GroupParent_Id").Not.LazyLoad();
		}
	}
}
