/*
 * Maps grouping entries to the wp_ws_groupby table, each row holding an Id, the grouped Field and
 * a FunctionAlias.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Dao.Mapping.WebService
{
    internal sealed class GroupByMap : ClassMap<GroupByPoco>
    {
		private const string suffixe = "ws_groupby";

		public GroupByMap()
        {
            Table("wp_ws_groupby");   

            Id(x => x.Id);
            Map(x => x.Field);
            Map(x => x.FunctionAlias);
        }
    }
}
