/*
 * Maps ContainerFilter into wp_filter_containerfilter as two filter references plus a Combination
 * column held as an int.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Mapping.Groups
{
	using NHibernate.Type;

	internal sealed class ContainerFilterMap : SubclassMap<ContainerFilter>
	{
		private const string suffixe = "filter_containerfilter";

		public ContainerFilterMap()
		{
			Table("wp_filter_containerfilter");
			// Both filters load eagerly with the container, and Cascade.All passes every save or
			// delete of the container on to them.
			References(o => o.FilterA).Column("FilterA_Id").Cascade.All().Not.LazyLoad();
			References(o => o.FilterB).Column("FilterB_Id").Cascade.All().Not.LazyLoad();
			Map(x => x.Combination).CustomType(typeof(int));
		}
	}
}
