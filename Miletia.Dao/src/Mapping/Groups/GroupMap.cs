/*
 * Maps Group as a root entity in wp_group, holding its Id, Name and Position columns.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Mapping.Groups
{
	using NHibernate.Type;

	internal sealed class GroupMap : ClassMap<Group>
	{
		internal const string suffixe = "group";

		public GroupMap()
		{
			Table("wp_group");
			Id(x => x.Id);

			Map(x => x.Name);
			Map(x => x.Position);
		}
	}
}
