/*
 * Maps GroupAuto into wp_group_auto with three plain columns and an eagerly loaded child list.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Mapping.Groups
{
	internal sealed class GroupAutoMap : SubclassMap<GroupAuto>
	{
		private const string suffixe = "group_auto";

		public GroupAutoMap()
		{
			Table("wp_group_auto");
                        
      Map(x => x.Property);
      Map(x => x.RootEntity);
      Map(x => x.Hidden);

			// AllDeleteOrphan deletes a child row removed from Childs, and all children when the
			// group itself is deleted.
			HasMany(l => l.Childs).KeyColumn("group_auto_Id").Cascade.AllDeleteOrphan().Not.LazyLoad();
		}
	}
}
