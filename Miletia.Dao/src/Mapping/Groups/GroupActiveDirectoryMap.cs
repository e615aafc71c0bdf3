/*
 * Maps GroupActiveDirectory as a subclass with its own table, wp_group_activedirectory, and no
 * mapped properties of its own.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Mapping.Groups
{
	internal sealed class GroupActiveDirectoryMap : SubclassMap<GroupActiveDirectory>
	{
		internal const string suffixe = "group_activedirectory";

		public GroupActiveDirectoryMap()
		{
			Table("wp_group_activedirectory");
		}
	}
}
