/*
 * Lets reports combine agents with their plugins through PluginAgentPluginPoco. It registers Agent
 * and Plugin as properties, joins to agents and plugin records on request, and builds a subquery
 * of distinct agent ids. It projects no columns of its own, so GetProperty returns null and
 * columns come from the sub-builders.
 */
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.ReportingEngine.Builders;

namespace Miletia.ReportingEngine.Builders
{
    public class QueryBuilderPluginsAgentPlugin : QueryBuilder<PluginAgentPluginPoco>
    {
        public QueryBuilderPluginsAgentPlugin(ISession session)
            : base(session)
        {
        }

        protected override void InitializeSubBuilders()
        {
            // These keys match the aliases AddJoinAlias handles. Unlike the incident builder,
            // neither sub-builder is marked as a collection.
            SubBuilders.Add("Agent", new QueryBuilderAgent(Session));
            SubBuilders.Add("Plugins", new QueryBuilderPluginsAgent(Session));
        }

        protected override void InitializeProperties()
        {
            devicesListProperties.Add(() => rootPoco.Agent, new Property(typeof(string), true, "QueryPluginsAgent_Agent"));
            devicesListProperties.Add(() => rootPoco.Plugin, new Property(typeof(string), true, "QueryPluginsAgent_Plugin"));
        }

        protected override IProjection GetProperty<T>(string projection)
        {
            return null;
        }

        /// <summary>
        /// Unknown aliases and the forceJoin flag have no effect.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
            switch (alias)
            {
                case "Agent":
                    JoinAgent<T>(query);
                    break;
                case "Plugins":
                    JoinPluginAgent<T>(query);
                    break;
            }
        }

        /// <summary>
        /// The local rootPoco hides the inherited field, so this subquery has its own alias.
        /// Distinct lists an agent linked to several plugins only once.
        /// </summary>
        protected internal override QueryOver<PluginAgentPluginPoco, PluginAgentPluginPoco> CreateSubquery()
        {
            PluginAgentPluginPoco rootPoco = null;
            AgentPoco agent = null;

            return QueryOver
                                                                                .Of<PluginAgentPluginPoco>(() => rootPoco)
                                                                                .JoinAlias(() => rootPoco.Agent, () => agent)
                                                                                .Select(Projections.Distinct(Projections.Property(() => agent.Id)));

        }

        /// <summary>
        /// Inner join under the alias agent. In the non-root case, the enclosing query must already
        /// hold an alias named pluginAgentPluginPoco.
        /// </summary>
        private void JoinAgent<T>(IQueryOver<T, T> query) where T : Manager.Common.Domain.Common.Entity
        {
            PluginAgentPluginPoco pluginAgentPluginPoco = null;
            AgentPoco agent = null;

            if (typeof(T) == typeof(PluginAgentPluginPoco))
            {
                query.JoinAlias(() => rootPoco.Agent, () => agent, JoinType.InnerJoin);
            }
            else
            {
                query.JoinAlias(() => pluginAgentPluginPoco.Agent, () => agent, JoinType.InnerJoin);
            }
        }

        /// <summary>
        /// Joins Plugin under the alias pluginAgentPoco as an inner join, so links without a plugin
        /// drop out.
        /// </summary>
        private void JoinPluginAgent<T>(IQueryOver<T, T> query) where T : Manager.Common.Domain.Common.Entity
        {
            PluginAgentPluginPoco pluginAgentPluginPoco = null;
            PluginAgentPoco pluginAgentPoco = null;

            if (typeof(T) == typeof(PluginAgentPluginPoco))
            {
                query.JoinAlias(() => rootPoco.Plugin, () => pluginAgentPoco, JoinType.InnerJoin);
            }
            else
            {
                query.JoinAlias(() => pluginAgentPluginPoco.Plugin, () => pluginAgentPoco, JoinType.InnerJoin);
            }
        }
    }
}
