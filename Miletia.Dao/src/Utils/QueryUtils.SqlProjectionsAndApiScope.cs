/*
 * NHibernate query helpers, plus a scope that restricts public-API reads. QueryUtils builds SQL
 * projections whose text switches between a MySQL form and a SQL Server form through
 * DialectExtensions.IsMySqlDialect. It also provides a row count and raw SQL execution with
 * logging. For a restricted user, PublicApiQueryScope loads the group tree through
 * PublicApiGroupHierarchy and computes the readable groups. It writes them to a T-SQL temporary
 * table, keyed by a new GUID, on the session connection. Agent and MonitoringRule then produce HQL
 * clauses that call api_scope_ids with that key, Bind sets their parameters, and Dispose deletes
 * the scope's rows. Unrestricted users skip the table and get "1 = 1" clauses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Xml;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect.Function;
using NHibernate.SqlCommand;
using NHibernate.Type;
using NHibernate.Util;
using Miletia.Common.Logging;
using Miletia.Dao.Dialect;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using NHibernate.Transform;

namespace Miletia.Dao.Utils
{
    public static partial class QueryUtils
    {
        public static IProjection CreateConcatProjection(params IProjection[] projections)
        {
            // Joins the projections with + inside parentheses, as in (a+b+c), which is string
            // concatenation in SQL Server syntax.
            return Projections.SqlFunction(new VarArgsSQLFunction("(", "+", ")"),
                                           NHibernateUtil.String,
                                           projections);
        }

        /// <summary>
        /// Counts on a clone, so the caller's criteria keeps its own projection.
        /// </summary>
        public static int RowCount(this DetachedCriteria criteria, ISession session)
        {
            try
            {
                return CriteriaTransformer.Clone(criteria)
                               .SetProjection(Projections.RowCount())
                               .GetExecutableCriteria(session)
                               .UniqueResult<int>();
            }
            catch (NonUniqueResultException exception)
            {
                // Problem encountered with queries on types between which there is a derivation
                // Then the request returns the number of rows of the base type
                // Return the row count for a simple type of the base type as an indication of the incident
                string typeName = Type.GetType(criteria.EntityOrClassName)?.Name ?? criteria.EntityOrClassName;
                // Running the count again as a list gives one row per returned count, so Count - 1
                // is what the log reports as derivations. The caller then receives 0 instead of a
                // count.
                var derivationCount = CriteriaTransformer.Clone(criteria)
                                              .SetProjection(Projections.RowCount())
                                              .GetExecutableCriteria(session)
                                              .List<int>();
                Logger.GetLogger(typeof(QueryUtils))
                      .Error($"This error occurs because the type {typeName} has been derived {derivationCount.Count - 1} times and should not be used in query.", exception);
                return 0;
            }
        }

        /// <summary>
        /// Runs a non-query statement. Null, empty or whitespace text throws before any database
        /// call. A negative affected-row count is logged as an error and returned as 0. Any
        /// exception is logged with the SQL text and rethrown unchanged.
        /// </summary>
        public static int ExecuteRawSql(ISession session, string sqlQuery)
        {
            if (string.IsNullOrWhiteSpace(sqlQuery))
            {
                throw new ArgumentNullException(nameof(sqlQuery));
            }

            try
            {
                var returnedRowCount = session.CreateSQLQuery(sqlQuery)
                                              .ExecuteUpdate();

                if (returnedRowCount >= 0)
                {
                    Logger.GetLogger(typeof(QueryUtils))
                        .Debug($"Query {sqlQuery} executed successfully: {returnedRowCount} rows affected.");
                }
                else
                {
                    Logger.GetLogger(typeof(QueryUtils))
                          .Error($"Query {sqlQuery} executed with error.");

                    returnedRowCount = 0;
                }

                return returnedRowCount;
            }
            catch (Exception exception)
            {
                Logger.GetLogger(typeof(QueryUtils))
                      .Error($"Query {sqlQuery} executed with error", exception);

                throw;
            }
        }

        public static IProjection CurrentDateProjection
        {
            get
            {
                // hasParenthesesIfNoArguments makes the functions render as NOW() on MySQL and
                // sysdatetime() otherwise.
                return Projections.SqlFunction(
                     new NoArgSQLFunction(DialectExtensions.IsMySqlDialect ? "NOW" : "sysdatetime", NHibernateUtil.LocalDateTime, hasParenthesesIfNoArguments: true),
                     NHibernateUtil.LocalDateTime);
            }
        }

        public static IProjection CurrentUtcDateProjection
        {
            get
            {
               // The UTC counterpart: UTC_TIMESTAMP() on MySQL, sysutcdatetime() otherwise.
               return Projections.SqlFunction(
                    new NoArgSQLFunction(DialectExtensions.IsMySqlDialect ? "UTC_TIMESTAMP" : "sysutcdatetime", NHibernateUtil.UtcDateTime, hasParenthesesIfNoArguments: true),
                    NHibernateUtil.UtcDateTime);

            }
        }

        public static IProjection GetLocalDateAddMillisecondsProjection(long milliseconds, IProjection dateProjection)
        {
           // Both forms move the date back by the given milliseconds. The MySQL form scales them
           // to microseconds, so 1500 becomes INTERVAL 1500000 MICROSECOND. The SQL Server form
           // passes -1500 to DATEADD.
           var template =  DialectExtensions.IsMySqlDialect ? "DATE_SUB(?2, INTERVAL ?1 * 1000 MICROSECOND)" : "DATEADD(millisecond, -?1, ?2)";

            return Projections.SqlFunction(new SQLFunctionTemplate(NHibernateUtil.LocalDateTime, template),
                                           NHibernateUtil.LocalDateTime, Projections.Constant(milliseconds), dateProjection);
        }

        /// <summary>
        /// A version's major and minor parts as one number, major * 100000 + minor, so versions
        /// compare by number and not as text: "2.38.8.0" gives 200038 and "10.0.0.0" gives
        /// 1000000. GetVersionNumber gives the same number for a Version.
        /// </summary>
        public static IProjection GetVersionNumberProjection(IProjection versionProjection)
        {
            var template = DialectExtensions.IsMySqlDialect
                ? "(CAST(SUBSTRING_INDEX(?1, '.', 1) AS UNSIGNED) * 100000 + CAST(SUBSTRING_INDEX(SUBSTRING_INDEX(?1, '.', 2), '.', -1) AS UNSIGNED))"
                : "(CAST(LEFT(?1, CHARINDEX('.', ?1 + '.') - 1) AS int) * 100000 + CAST(LEFT(SUBSTRING(?1, CHARINDEX('.', ?1) + 1, 4000), CHARINDEX('.', SUBSTRING(?1, CHARINDEX('.', ?1) + 1, 4000) + '.') - 1) AS int))";

            return Projections.SqlFunction(new SQLFunctionTemplate(NHibernateUtil.Int32, template), NHibernateUtil.Int32, versionProjection);
        }

        /// <summary>
        /// Uses the same formula as the projection above, so a Version can be compared with it: new
        /// Version(2, 38, 8, 0) gives 200038.
        /// </summary>
        public static int GetVersionNumber(Version version) => version.Major * 100000 + version.Minor;

        private static readonly Object lockAliases = new object();

        /// <summary>
        /// These values are stored as int in CriterionPoco.Operator. The members up to Match take 0
        /// to 15 in declaration order, and the aliases after them reuse those numbers, so EqualTo
        /// equals Equal. Inserting or reordering members changes the stored numbers.
        /// </summary>
        public enum ExpressionCondition
        {
            Equal,

            Like,

            LessThan,

            GreaterThan,

            GreaterThanOrEqual,

            LessThanOrEqual,

            NotEqual,

            StartWith,

            EndWith,

            NotStartWith,

            NotEndWith,

            NotLike,

            Contains,

            BeginWith,

            NotContains,

            Match,

            // Names used by the automatic policies and their editor for the members above
            EqualTo = Equal,

            NotEqualTo = NotEqual,

            Less = LessThan,

            Start = StartWith,

            End = EndWith,

            NotStarted = NotStartWith,

            NotEnded = NotEndWith,

            DoesNotContain = NotContains
        }
    }

    /// <summary>
    /// Scopes REST read queries (HQL) for public-API users by binding the caller's
    /// readable groups to a per-scope temporary table (ScopeId, GroupId, RuleVisible) on the
    /// session connection.
    /// </summary>
    internal sealed class PublicApiQueryScope : IDisposable
    {
        /// <summary>
        /// Set when ManagerCommon.IsNotSuperAdminAndNotAllGroupAssigned returns false for the user.
        /// Such a scope creates no table, and its clauses are "1 = 1".
        /// </summary>
        private readonly bool unrestricted;
        private readonly ISession session;
        private bool disposed;

        /// <summary>
        /// Number of scope parameters the Agent clause adds: 0 when unrestricted, and 1
        /// (:apiScopeId) otherwise.
        /// </summary>
        public int AgentParameterCount => unrestricted ? 0 : 1;

        /// <summary>
        /// A new GUID for each instance, so several scopes can share one temporary table on a
        /// connection. Each row, each clause and the final delete are keyed by it.
        /// </summary>
        private readonly Guid scopeId = Guid.NewGuid();

        /// <summary>
        /// A null user throws. For a restricted user, a null GroupsGranted counts as empty and null
        /// entries are dropped. agentGroups receives the granted groups with all their descendants
        /// and ancestors.
        /// </summary>
        public PublicApiQueryScope(UserPoco user, ISession session)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));

            this.session = session;
            unrestricted = !ManagerCommon.IsNotSuperAdminAndNotAllGroupAssigned(user);
            if (unrestricted) return;

            var hierarchy = PublicApiGroupHierarchy.Load(session);
            var grantedGroups = (user.GroupsGranted ?? new List<GroupManual>())
                .Where(g => g != null)
                .ToArray();
            var agentGroups = hierarchy.ReadScope(grantedGroups.Select(g => g.Id));

            // Only agentGroups are serialized, so a root id adds a row only if it is already in
            // agentGroups. Where it is, its rules flag is 1.
            var ruleGroups = new HashSet<int>(agentGroups);
            ruleGroups.UnionWith(hierarchy.RootGroupIds);

            PrepareSet(agentGroups, ruleGroups);
        }

        private void PrepareSet(IEnumerable<int> agentGroups, ISet<int> ruleGroups)
        {
            // The table and its rows are written on the session connection so that
            // this session's queries see them.
            try
            {
                // The table is created only if absent, so a second scope on the same connection
                // reuses it. The (ScopeId, GroupId) key forbids repeating a group within one
                // scope, and the constructor passes a set, so no group repeats.
                using (var create = CreateCommand(
                    "IF OBJECT_ID('tempdb..#PublicApiScope') IS NULL\r\n" +
                    "CREATE TABLE #PublicApiScope (ScopeId uniqueidentifier NOT NULL, GroupId int NOT NULL,\r\n" +
                    "RuleVisible bit NOT NULL, PRIMARY KEY (ScopeId, GroupId));"))
                    create.ExecuteNonQuery();

                // The ids travel as one XML parameter and are shredded by nodes('/scope/id'). Each
                // id's text becomes GroupId and its rules attribute becomes RuleVisible, so any
                // number of groups is inserted in one command.
                using (var insert = CreateCommand(
                    "INSERT #PublicApiScope (ScopeId,GroupId,RuleVisible)\r\n" +
                    "SELECT @scopeId, apiNode.value('(text())[1]', 'int'), apiNode.value('(@rules)[1]', 'bit')\r\n" +
                    "FROM (SELECT @groups AS ids) apiXml CROSS APPLY apiXml.ids.nodes('/scope/id') apiIds(apiNode);"))
                {
                    AddParameter(insert, "@scopeId", DbType.Guid, scopeId);
                    AddParameter(insert, "@groups", DbType.Xml, Serialize(agentGroups, ruleGroups).OuterXml);
                    insert.ExecuteNonQuery();
                }
            }
            catch
            {
                // Clears whatever rows were written before rethrowing, because a throwing
                // constructor leaves the caller no instance to dispose.
                Dispose();
                throw;
            }
        }

        /// <summary>Restricts readable agents.</summary>
        public string Agent(string alias) =>
            unrestricted ? "1 = 1" : alias + ".Group.Id in (api_scope_ids(:apiScopeId, 0))";

        /// <summary>
        /// A rule passes when its only granted group is the group named by :apiRootGroup. It also
        /// passes when any granted group is among api_scope_ids(:apiScopeId, 1), a call that
        /// differs from Agent's only in its second argument.
        /// </summary>
        public string MonitoringRule(string alias) => unrestricted
            ? "1 = 1"
            : "(" + alias + ".Id in (select rootRule.Id from MonitoringRulePoco rootRule join rootRule.GroupsGranted rootGroup group by rootRule.Id having count(rootGroup.Id) = 1 and max(case when rootGroup.Name = :apiRootGroup then 1 else 0 end) = 1) or " +
              alias + ".Id in (select scopeRule.Id from MonitoringRulePoco scopeRule join scopeRule.GroupsGranted grantGroup where grantGroup.Id in (api_scope_ids(:apiScopeId, 1))))";

        /// <summary>
        /// Sets :apiScopeId, and sets :apiRootGroup only when the query declares it, since only the
        /// MonitoringRule clause uses that name. Unrestricted scopes set nothing, matching their
        /// parameter-free clauses.
        /// </summary>
        public IQuery Bind(IQuery query)
        {
            if (unrestricted) return query;
            if (query.NamedParameters.Contains("apiRootGroup")) query.SetString("apiRootGroup", GroupManual.ROOT_GROUP);
            query.SetGuid("apiScopeId", scopeId);
            return query;
        }

        public void Dispose()
        {
            // Runs at most once, and does nothing for unrestricted scopes or once the session is
            // closed or disconnected.
            if (unrestricted || disposed) return;
            disposed = true;
            if (!session.IsOpen) return;
            // ISession does not enlist commands created from session.Connection; use the ADO API.
            try
            {
                if (!session.IsConnected) return;
                // The delete is skipped when XACT_STATE() is -1, a transaction that can only be
                // rolled back, and when the table does not exist. Only this scope's rows are
                // removed.
                using (var delete = CreateCommand(
                    "IF XACT_STATE() <> -1 AND OBJECT_ID('tempdb..#PublicApiScope') IS NOT NULL\r\n" +
                    "DELETE #PublicApiScope WHERE ScopeId = @scopeId;"))
                {
                    AddParameter(delete, "@scopeId", DbType.Guid, scopeId);
                    delete.ExecuteNonQuery();
                }
            }
            catch (Exception exception) when (exception is HibernateException || exception is DbException || exception is InvalidOperationException)
            {
                // Cleanup failures of these three kinds are logged as warnings and not rethrown;
                // any other exception propagates.
                Logger.GetLogger(this).Warn("Could not clear the temporary public API scope.", exception);
            }
        }

        private IDbCommand CreateCommand(string sql)
        {
            var command = session.Connection.CreateCommand();
            // The raw command is enlisted in the session's active transaction when there is one,
            // so it runs inside that transaction. The caller owns and disposes the command.
            if (session.Transaction.IsActive) session.Transaction.Enlist(command);
            command.CommandText = sql;
            return command;
        }

        private static void AddParameter(IDbCommand command, string name, DbType type, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Groups {7, 3} with 3 in ruleGroups give &lt;scope&gt;&lt;id
        /// rules='1'&gt;3&lt;/id&gt;&lt;id rules='0'&gt;7&lt;/id&gt;&lt;/scope&gt;. Ids are sorted
        /// ascending and written in invariant culture, so the SQL side can read each one as an int.
        /// </summary>
        private static XmlDocument Serialize(IEnumerable<int> groups, ISet<int> ruleGroups)
        {
            var builder = new System.Text.StringBuilder("<scope>");
            foreach (var id in groups.OrderBy(id => id))
            {
                builder.Append(ruleGroups.Contains(id) ? "<id rules='1'>" : "<id rules='0'>")
                    .Append(id.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("</id>");
            }
            var xml = new XmlDocument();
            xml.LoadXml(builder.Append("</scope>").ToString());
            return xml;
        }
    }

    /// <summary>Evaluates parent-group reachability for public-API users.</summary>
    internal sealed class PublicApiGroupHierarchy
    {
        /// <summary>
        /// Maps each loaded group id to its parent id, or to null when a group has no parent. Every
        /// loaded group is a key, and ReadScope relies on this to drop unknown ids.
        /// </summary>
        private readonly IDictionary<int, int?> parents;

        public IEnumerable<int> RootGroupIds { get; }

        private PublicApiGroupHierarchy(IList<object[]> rows)
        {
            // Group ids must be unique, since ToDictionary throws on a repeated key.
            parents = rows.ToDictionary(row => (int)row[0], row => (int?)row[1]);
            RootGroupIds = rows.Where(row => Convert.ToInt32(row[2]) == 1).Select(row => (int)row[0]).ToArray();
        }

        public static PublicApiGroupHierarchy Load(ISession session)
        {
            var rows = session.CreateQuery("select g.Id, g.Parent.Id, case when g.Name = :apiRootGroup then 1 else 0 end from GroupManual g")
                .SetString("apiRootGroup", GroupManual.ROOT_GROUP)
                .List<object[]>();
            return new PublicApiGroupHierarchy(rows);
        }

        /// <summary>
        /// Climbs parent links from groupId and returns it with each ancestor; parent chain 5→2→1
        /// gives {5, 2, 1}. The loop stops at a group without a parent, at an id that was not
        /// loaded (which is still included), or at an id seen before, so a cycle cannot loop
        /// forever.
        /// </summary>
        public ISet<int> AncestorsAndSelf(int groupId)
        {
            var seen = new HashSet<int>();
            while (seen.Add(groupId) && parents.TryGetValue(groupId, out var parentId) && parentId.HasValue)
            {
                groupId = parentId.Value;
            }
            return seen;
        }

        /// <summary>
        /// Returns every granted group, all its descendants found by a depth-first walk, and all
        /// its ancestors. With 1 as root, 2 under 1 and 3 under 2, granting 2 gives {2, 3, 1}.
        /// Duplicate grants and cycles are absorbed because result.Add skips ids already present.
        /// </summary>
        public ISet<int> ReadScope(IEnumerable<int> grantedIds)
        {
            // A lookup returns an empty sequence for a key it lacks, so children[id] is safe for a
            // leaf group.
            var children = parents.Where(parent => parent.Value.HasValue).ToLookup(parent => parent.Value.Value, parent => parent.Key);
            var granted = grantedIds.ToArray();
            var result = new HashSet<int>();
            var stack = new Stack<int>(granted);
            while (stack.Count > 0)
            {
                var id = stack.Pop();
                if (!result.Add(id)) continue;
                foreach (var childId in children[id]) stack.Push(childId);
            }
            foreach (var grantedId in granted) result.UnionWith(AncestorsAndSelf(grantedId));
            // Granted ids missing from the group table are removed here, so they never reach the
            // temporary table.
            result.IntersectWith(parents.Keys);
            return result;
        }
    }

}
