/*
 * Builds QueryOver projections for report columns about the plugins installed on agents.
 * InitializeProperties registers the columns, and GetProperty maps a requested name to one of
 * three projections: a per-agent plugin count computed in SQL, the full plugin record, or the
 * plugin name. The count is inlined as a parameterized subquery on MySQL and otherwise goes
 * through CreateSqlFunction; in both cases the agent id is its one argument. Nested subqueries
 * come from the QueryBuilderPluginsAgentPlugin that GetSubQueryBuilder hands out.
 */
using System;
using System.Linq.Expressions;
using Miletia.Dao.Dialect;
using Miletia.ReportingEngine.Query;
using Miletia.Manager.Common.Domain.Config;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.SqlCommand;

namespace Miletia.ReportingEngine.Builders
{
    /// <summary>
    /// Defines the <see cref="QueryBuilderPluginsAgent" />
    /// </summary>
    public class QueryBuilderPluginsAgent : QueryBuilder<PluginAgentPoco>
    {
        private const string PluginsQuantity = "SELECT count(Id) FROM wp_plugin_agent_plugin pluginAssigned inner join wp_plugin_agent pluginAgent on pluginAssigned.Plugin_Agent_Id = pluginAgent.Id WHERE pluginAssigned.Agent_Id = {0}";

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryBuilderPluginsAgent"/> class.
        /// </summary>
        /// <param name="session">The session<see cref="ISession"/></param>
        public QueryBuilderPluginsAgent(ISession session)
            : base(session)
        { }

        /// <summary>
        /// Defines the <see cref="SubBuilders" />
        /// </summary>
        protected override void InitializeSubBuilders()
        { }

        /// <summary>
        /// Defines the <see cref="DevicesListProperties" />
        /// </summary>
        protected override void InitializeProperties()
        {
            // The key is the literal string "PluginsQuantity" rather than a property, and it
            // matches the case of the same name in GetProperty.
            devicesListProperties.Add(() => "PluginsQuantity", new Property(typeof(int), true, "QueryAgent_PluginsQuantity") {IsCounter = true});
            devicesListProperties.Add(() => rootPoco.PluginName, new Property(typeof(string), true, "QueryAgent_PluginName") {UseContains = true});
            devicesListProperties.Add(() => rootPoco.Publisher, new Property(typeof(string), false, "QueryAgent_Publisher"));
            devicesListProperties.Add(() => rootPoco.Title, new Property(typeof(string), false, "QueryAgent_PluginTitle"));
            devicesListProperties.Add(() => rootPoco.Version, new Property(typeof(string), false, "QueryAgent_Version"));
            devicesListProperties.Add(() => rootPoco.Copyright, new Property(typeof(string), false, "QueryAgent_Copyright"));
            devicesListProperties.Add(() => rootPoco.Description, new Property(typeof(string), false, "QueryAgent_Description"));
        }

        /// <summary>
        /// The GetProperty.
        /// </summary>
        /// <param name="projection">The projection<see cref="string"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        protected override IProjection GetProperty<T>(string projection)
        {
            IProjection expression = null;

            // A name without a case, such as Publisher or Version, leaves the result null.
            switch (projection)
            {
                case "PluginsQuantity":
                    expression = GetPluginsQuantityProjection<T>();
                    break;
                case "*":
                    expression = GetPluginAgentDataProjection<T>();
                    break;
                case "PluginName":
                    expression = GetPluginNameProjection<T>();
                    break;
            }

            return expression;
        }


        /// <summary>
        /// The GetPluginAgentDataProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetPluginAgentDataProjection<T>()
        {
            PluginAgentPoco pluginAgentPoco = null;
            
            // Assigns the builder's Transformer as a side effect, so requesting "*" changes shared
            // builder state as well as returning a projection.
            Transformer = new Transformer<PluginAgentPoco>();
            // Always reads from the alias pluginAgentPoco whatever T is, and returns PluginName
            // under the name "Name". Title is not among the five columns.
            return Projections.ProjectionList().Add(Projections.Property(() => pluginAgentPoco.PluginName), "Name").Add(Projections.Property(() => pluginAgentPoco.Publisher), "Publisher").Add(Projections.Property(() => pluginAgentPoco.Copyright), "Copyright").Add(Projections.Property(() => pluginAgentPoco.Description), "Description").Add(Projections.Property(() => pluginAgentPoco.Version), "Version");
        }

        /// <summary>
        /// The GetPluginNameProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetPluginNameProjection<T>()
        {
            PluginAgentPoco pluginAgentPoco = null;

            // On a query over PluginAgentPoco the root alias is used. On any other root, the alias
            // pluginAgentPoco must already be joined, because its variable name is the alias that
            // is looked up.
            if (typeof(T) == typeof(PluginAgentPoco))
            {
                return Projections.Property<T>(x => rootPoco.PluginName);
            }

            return Projections.Property<T>(x => pluginAgentPoco.PluginName);
        }
        
        /// <summary>
        /// The GetPluginsQuantityProjection.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        private IProjection GetPluginsQuantityProjection<T>()
        {
            AgentPoco agent = null;
            
            // The SQL takes a single argument, an agent id. It is the root alias Id when T is
            // AgentPoco, and otherwise the Id of an alias named agent that the enclosing query
            // must provide.
            var arguments = typeof(T) == typeof(AgentPoco) ?
                new IProjection[] { Projections.Property(() => rootPoco.Id) } :
                new IProjection[] { Projections.Property(() => agent.Id) };

            var sqlFunction = "";

            // On MySQL the SQL is inlined as a bracketed subquery such as "(SELECT count(Id) ...
            // WHERE pluginAssigned.Agent_Id = ?1)", with ?1 standing for the argument passed
            // below. On other dialects, the same text with @AgentId declared as varchar(max) goes
            // to the four-argument CreateSqlFunction under the name "PluginsQuantity", and the
            // string it returns is what the final call uses.
            if (DialectExtensions.IsMySqlDialect)
            {
                sqlFunction = $"({string.Format(PluginsQuantity, "?1")})";
            }
            else
            {
                sqlFunction = CreateSqlFunction("PluginsQuantity", typeof(int), string.Format(PluginsQuantity, "@AgentId"), "@AgentId varchar(max)");
            }

            // Declared with return type int, matching the int type the column was registered with.
            return CreateSqlFunction(sqlFunction, typeof(int), arguments);
        }

        /// <summary>
        /// The GetSubQueryBuilder.
        /// </summary>
        /// <returns>The <see cref="QueryBuilder"/></returns>
        protected internal override QueryBuilder GetSubQueryBuilder()
        {
            // Returns a new QueryBuilderPluginsAgentPlugin sharing this session on each call.
            return new QueryBuilderPluginsAgentPlugin(Session);
        }

        /// <summary>
        /// The AddJoinAlias.
        /// </summary>
        /// <param name="T">The T<see cref="T"/></param>
        /// <param name="query">The query<see cref="IQueryOver{T, T}"/></param>
        /// <param name="alias">The alias<see cref="string"/></param>
        /// <param name="forceJoin">The forceJoin<see cref="bool"/></param>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        { }
    }
}
