/*
 * Maps SQL function definitions to the wp_sql_function table, where Field, FunctionName,
 * ReturnType, SqlCode, Projections and Type are each stored as a plain column beside the Id.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Dao.Mapping.WebService
{
    internal sealed class SqlFunctionMap : ClassMap<SqlFunctionPoco>
    {
		private const string suffixe = "sql_function";

		public SqlFunctionMap()
        {
            Table("wp_sql_function");   
            
            Id(x => x.Id);
            Map(x => x.Field);
            Map(x => x.FunctionName);
            Map(x => x.ReturnType);
            Map(x => x.SqlCode);            
            Map(x => x.Projections);
            Map(x => x.Type);
        }
    }
}
