/*
 * Maps sort entries to the wp_ws_orderby table, each row holding an Id, the sorted Field, an
 * OrderDirection and a FunctionAlias.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Dao.Mapping.WebService
{
    internal sealed class OrderByMap : ClassMap<OrderByPoco>
    {
		private const string suffixe = "ws_orderby";

		public OrderByMap()
        {
            Table("wp_ws_orderby");  
 
            Id(x => x.Id);
            Map(x => x.Field);
            Map(x => x.OrderDirection);
            Map(x => x.FunctionAlias);
        }
    }
}
