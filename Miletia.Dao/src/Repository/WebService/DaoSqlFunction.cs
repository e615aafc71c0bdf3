/*
 * Loads stored SQL function definitions through the NHibernate session and turns them into query
 * projections. GetSqlFunction registers a function with DialectExtensions under its lowercased
 * name, then builds a SqlFunctionProjection over the listed properties. GetSqlGroupFunction
 * instead substitutes the properties straight into the SQL text to make a group projection.
 * SaveSpecificFunctions deletes three named entries where present, then inserts or updates each
 * definition from DialectExtensions.CreateFunctions, matched by name through Get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Manager.Common.Domain.WebService;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Type;
using Miletia.Dao.Dialect;

namespace Miletia.Dao.Repository.WebService
{
    public class DaoSqlFunction : DaoBase<SqlFunctionPoco, int>
    {
        public DaoSqlFunction(DaoTransaction transaction) : base(transaction, null) { }

        public IList<SqlFunctionPoco> GetFunctions()
        {
            return session.QueryOver<SqlFunctionPoco>().List<SqlFunctionPoco>();
        }

        public SqlFunctionPoco Get(string functionName)
        {
            // Returns the first match, or null when no row has that name.
            return session.QueryOver<SqlFunctionPoco>().Where(a => a.FunctionName == functionName).List().FirstOrDefault();
        }

        public SqlFunctionProjection GetSqlFunction(SqlFunctionPoco sqlFunction)
        {
            IProjection[] fields = new IProjection[0];

            if (sqlFunction.Projections != null)
            {
                // Projections is a comma-separated property list; each piece becomes one argument
                // in order, so "A,B" yields two projections.
                string[] projections = sqlFunction.Projections.Split(',');
                fields = new IProjection[projections.Length];

                for (int i = 0; i < projections.Length; i++)
                    fields[i] = Projections.Property(projections[i]);
            }

            Type type = Type.GetType(sqlFunction.ReturnType);

            // Registration happens only once per lowercased name, so a later call with changed
            // SqlCode keeps the SQL registered first.
            if (!DialectExtensions.IsRegistered(sqlFunction.FunctionName.ToLower()))
                DialectExtensions.RegisterFunction(sqlFunction.FunctionName.ToLower(), type, sqlFunction.SqlCode);

            return new SqlFunctionProjection(sqlFunction.FunctionName.ToLower(), NHibernateUtil.GuessType(sqlFunction.ReturnType), fields);
        }

        public IProjection GetSqlGroupFunction(SqlFunctionPoco sqlFunction)
        {
            string sqlCode = sqlFunction.SqlCode;

            if (sqlFunction.Projections != null)
            {
                string[] projections = sqlFunction.Projections.Split(',');

                for (int i = 0; i < projections.Length; i++)
                {
                    // For Device functions, dots become underscores, so "a.b" is used as column
                    // "a_b" of the this_ alias.
                    string projection = sqlFunction.Type == SqlFunctionType.Device ? projections[i].Replace('.', '_') : projections[i];
                    // Placeholder ?n takes the n-th property, so "?1+?2" with "x,y" becomes
                    // "this_.x+this_.y".
                    sqlCode = sqlCode.Replace("?" + (i + 1), "this_." + projection);
                }
            }

            Type type = Type.GetType(sqlFunction.ReturnType);
            // The substituted SQL serves both as the select expression, aliased by Field, and as
            // the group-by clause.
            return Projections.SqlGroupProjection(string.Format("{0} as '{1}'", sqlCode, sqlFunction.Field), sqlCode, new string[] { sqlFunction.Field }, new IType[] { NHibernateUtil.GuessType(type) });
        }

        public void SaveSpecificFunctions()
        {
            List<string> deleteFunctions = new List<string>() { "IsOnline", "WriteFilter", "IsInIncident" };

            foreach (string functionName in deleteFunctions)
            {
                SqlFunctionPoco function = Get(functionName);

                if (function != null)
                    Delete(function);
            }

            foreach (SqlFunctionPoco createFunction in DialectExtensions.CreateFunctions())
            {
                SqlFunctionPoco function = Get(createFunction.FunctionName);

                if (function == null)
                {
                    Save(createFunction);
                }
                else
                {
                    // Existing rows keep their identity and Type; only these four columns are
                    // overwritten from the supplied definition.
                    function.Projections = createFunction.Projections;
                    function.ReturnType = createFunction.ReturnType;
                    function.SqlCode = createFunction.SqlCode;
                    function.Field = createFunction.Field;
                    Update(function);
                }
            }
        }
    }
}
