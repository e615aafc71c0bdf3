/*
 * Reaches the NHibernate dialect behind the application's session factory and extends it with
 * extra SQL functions, some registered at runtime and some built as dialect-specific descriptions.
 * A lazily created singleton captures the factory from DaoHelper the first time it is used, and
 * every static member goes through that instance. The dialect can be read only when the factory is
 * a SessionFactoryImpl; otherwise GetDialect yields null. RegisterPublicApiFunctions works on a
 * Configuration instead, so it belongs before the factory is built. CreateFunctions chooses the
 * SQL Server or MySQL list, and the SQL Server branch also registers STRING_AGG and CONVERT on the
 * live dialect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Dialect.Function;
using NHibernate.Impl;
using NHibernate.Type;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.WebService;

namespace Miletia.Dao.Dialect
{
	public class DialectExtensions
	{
		/// <summary>
		/// Volatile so that a thread reading outside the lock sees a fully constructed instance.
		/// </summary>
		private static volatile DialectExtensions instance;
		private static readonly object syncRoot = new object();
		private readonly ISessionFactory factory;

		public static void RegisterPublicApiFunctions(Configuration configuration)
		{
			// In the template, ?1 is the scope id and ?2 is a flag: 0 returns every GroupId in the
			// scope, and any other value keeps only rows with RuleVisible = 1. #PublicApiScope is
			// a temporary table, so it must exist in the session when the query runs.
			configuration.AddSqlFunction("api_scope_ids", new SQLFunctionTemplate(NHibernateUtil.Int32, "select GroupId from #PublicApiScope where ScopeId = ?1 and (?2 = 0 or RuleVisible = 1)"));
		}

		public static DialectExtensions Instance
		{
			get
			{
				if (instance == null)
				{
					lock (syncRoot)
					{
						// Checked again inside the lock so that two threads that both passed the
						// outer check build only one instance.
						if (instance == null)
						{
							instance = new DialectExtensions();
						}
					}
				}

				return instance;
			}
		}

		private DialectExtensions()
		{
			// The factory is captured once, so later changes to DaoHelper's factory are not seen
			// by this singleton.
			factory = DaoHelper.CurrentHelper.GetSessionFactory();
		}

		private NHibernate.Dialect.Dialect GetDialect()
		{
			NHibernate.Dialect.Dialect dialect = null;
			if (factory is SessionFactoryImpl)
			{
				// Dialect is exposed only on the concrete SessionFactoryImpl, not on
				// ISessionFactory.
				dialect = (factory as SessionFactoryImpl).Dialect;
			}
			return dialect;
		}

		public static bool IsMySqlDialect => Instance.GetDialect() is MySQLDialect;

		public static bool IsRegistered(string functionName) => Instance.GetDialect().Functions.Keys.Contains(functionName);

		private void RegisterFunction(string functionName, ISQLFunction sqlFunction)
		{
			// Dialect.RegisterFunction is protected, so reflection calls it on the live dialect;
			// the change affects every session of that factory.
			var method = typeof(NHibernate.Dialect.Dialect).GetMethod("RegisterFunction", BindingFlags.NonPublic | BindingFlags.Instance);
			var dialect = GetDialect();
			method.Invoke(dialect, new object[] { functionName, sqlFunction });
		}

		public static void RegisterFunction<T>(string functionName, string sqlCode)
		{
			RegisterFunction(functionName, typeof(T), sqlCode);
		}

		public static void RegisterFunction(string functionName, Type returnType, string sqlCode)
		{
			// GuessType maps the CLR type to an NHibernate type, so typeof(string) gives a string
			// return type for the template.
			var sqlFunction = new SQLFunctionTemplate(NHibernateUtil.GuessType(returnType), sqlCode);
			Instance.RegisterFunction(functionName, sqlFunction);
		}

		public static void RegisterFunction(string functionName, IType type)
		{
			// StandardSQLFunction renders the name followed by the HQL arguments, so STRING_AGG(a,
			// ', ') passes both arguments through.
			var sqlFunction = new StandardSQLFunction(functionName, type);
			Instance.RegisterFunction(functionName, sqlFunction);
		}

		public static IList<SqlFunctionPoco> CreateFunctions()
		{
			IList<SqlFunctionPoco> functions = new List<SqlFunctionPoco>();

			var dialect = Instance.GetDialect();
			// Subclasses such as MiletiaSQLServer2008Dialect also match here; any other dialect
			// gets the empty list.
			if (dialect is MsSql2008Dialect)
			{
				Logger.GetLogger().Info("SQL Server Dialect found");
				functions = Instance.CreateSqlServerFunctions();
			}
			else if (dialect is MySQLDialect)
			{
				Logger.GetLogger().Info("MySQL Dialect found");
				functions = Instance.CreateMySqlFunctions();
			}

			return functions;
		}

		private IList<SqlFunctionPoco> CreateMySqlFunctions()
		{
			Logger.GetLogger(this).Debug("Create MySQL specific functions");
			var functions = new List<SqlFunctionPoco>();

			// Agent.WriteFilter
			const string WRITE_FILTER_SQL = "if(?3 = 0,if(?2 = 0, 'NOT_AVAILABLE', 'DISABLED'),if(?1!= 'NONE', ?1,if(?2 = 0, 'NOT_AVAILABLE', 'DISABLED')))";

			// Arguments are ?1 type, ?2 available and ?3 state. When the state is 0, the result is
			// NOT_AVAILABLE if available is 0 and DISABLED otherwise; when the state is nonzero,
			// the type is returned unless it is 'NONE'. Example: state 1, type 'X' gives 'X'.
			var writeFilter = new SqlFunctionPoco("Agent.WriteFilter", typeof(string).FullName, WRITE_FILTER_SQL, "Agent.WriteFilterType,Agent.WriteFiltersAvailable,Agent.WriteFilterState", SqlFunctionType.StaticMethod);
			functions.Add(writeFilter);

			// Agent.IsInIncident
			const string IS_IN_INCIDENT_SQL = "(SELECT IF(COUNT(Id) > 0, 'true', 'false') FROM wp_incident_management WHERE wp_incident_management.Agent_Id = ?1 AND wp_incident_management.Status = 2)";

			// Returns the strings 'true' or 'false', according to whether any incident row with
			// Status 2 exists for the agent id.
			var isInIncident = new SqlFunctionPoco("Agent.IsInIncident", typeof(string).FullName, IS_IN_INCIDENT_SQL, "Agent.Id", SqlFunctionType.Standard);
			functions.Add(isInIncident);

			return functions;
		}

		private IList<SqlFunctionPoco> CreateSqlServerFunctions()
		{
			Logger.GetLogger(this).Debug("Create SQL Server specific functions");
			var functions = new List<SqlFunctionPoco>();

			// Same decision as the MySQL IF form, written as nested CASE expressions.
			const string WRITE_FILTER_SQL = "CASE WHEN ?3 = 0 THEN CASE WHEN ?2 != 0 THEN 'DISABLED' ELSE 'NOT_AVAILABLE' END ELSE CASE WHEN ?1 != 'NONE' THEN ?1 ELSE CASE WHEN ?2 != 0 THEN 'DISABLED' ELSE 'NOT_AVAILABLE' END END END";

			var writeFilter = new SqlFunctionPoco("Agent.WriteFilter", typeof(string).FullName, WRITE_FILTER_SQL, "Agent.WriteFilterType,Agent.WriteFiltersAvailable,Agent.WriteFilterState", SqlFunctionType.StaticMethod);
			functions.Add(writeFilter);

			// Delegates to the database function dbo.IsInIncident, which must exist in the schema.
			var isInIncident = new SqlFunctionPoco("Agent.IsInIncident", typeof(string).FullName, "dbo.IsInIncident(?1)", "Agent.Id", SqlFunctionType.Standard);
			functions.Add(isInIncident);

			// These two go straight onto the dialect rather than into the returned list, so each
			// call re-registers them.
			RegisterFunction("STRING_AGG", NHibernateUtil.String);
			RegisterFunction("CONVERT", typeof(string), "CONVERT(nvarchar(max), ?1)");

			return functions;
		}
	}
}
