/*
 * Maps Filter as a subclass whose own table is wp_filter; it adds no mapped properties.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Mapping.Groups
{
	internal sealed class FilterMap : SubclassMap<Filter>
	{
		private const string suffixe = "filter";

		public FilterMap()
		{
			Table("wp_filter");
		}
	}
}
