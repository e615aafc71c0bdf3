/*
 * Builds NHibernate QueryOver pieces for reports rooted on monitoring-rule assignments, each of
 * which links an agent to a monitoring rule. It registers two collection sub-builders and three
 * report columns. AddJoinAlias answers by left-joining the agent or the rule, either from the root
 * alias when the query is over assignments or from an alias named monitoringRuleAssigned that an
 * enclosing query must already define. CreateSubquery yields the distinct ids of agents that have
 * any assignment, and GetProperty supplies no custom projection for any name.
 */
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using NHibernate.SqlCommand;
using Miletia.ReportingEngine.Query;

namespace Miletia.ReportingEngine.Builders
{
    /// <summary>
    /// Defines the <see cref="QueryBuilderMonitoringRuleAssigned" />
    /// </summary>
    public class QueryBuilderMonitoringRuleAssigned : QueryBuilder<MonitoringRuleAssignedPoco>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QueryBuilderMonitoringRuleAssigned"/> class.
        /// </summary>
        /// <param name="session">The session<see cref="ISession"/></param>
        public QueryBuilderMonitoringRuleAssigned(ISession session)
            : base(session)
        { }

        /// <summary>
        /// Defines the <see cref="SubBuilders" />
        /// </summary>
        protected override void InitializeSubBuilders()
        {
            // The keys "Agent" and "MonitoringRule" are the same strings that AddJoinAlias
            // switches on, so keep the two in step when adding or renaming one.
            SubBuilders.Add(
                "Agent",
                new QueryBuilderAgent(Session)
                {
                    IsCollection = true
                }
            );
            SubBuilders.Add(
                "MonitoringRule",
                new QueryBuilderMonitoringRule(Session)
                {
                    IsCollection = true
                }
            );
        }

        /// <summary>
        /// Defines the <see cref="DevicesListProperties" />
        /// </summary>
        protected override void InitializeProperties()
        {
            // Each column is keyed by an expression over the root alias and carries a value type,
            // a flag and a label key string.
            devicesListProperties.Add(() => rootPoco.Agent, new Property(typeof(string), true, "QueryTaskAssigned_Agent"));
            devicesListProperties.Add(() => rootPoco.MonitoringRule, new Property(typeof(string), true, "QueryMonitoringRuleAssigned_MonitoringRule"));
            devicesListProperties.Add(() => rootPoco.Removed, new Property(typeof(bool), true, "QueryTask_Removed"));
        }

        /// <summary>
        /// The GetProperty.
        /// </summary>
        /// <param name="projection">The projection<see cref="string"/></param>
        /// <returns>The <see cref="Projection"/></returns>
        protected override IProjection GetProperty<T>(string projection)
        {
            // Returns null for every name, so no column of this builder gets a hand-built
            // projection here.
            return null;
        }

        /// <summary>
        /// The CreateSubquery.
        /// </summary>
        /// <returns>The <see cref="QueryOver{T}"/></returns>
        protected internal override QueryOver<MonitoringRuleAssignedPoco, MonitoringRuleAssignedPoco> CreateSubquery()
        {
            // This local rootPoco shadows the builder's own root alias, so the subquery has its
            // own root. Both null locals are only read as alias names inside expressions and are
            // never dereferenced.
            MonitoringRuleAssignedPoco rootPoco = null;
            AgentPoco agent = null;

            // JoinAlias without a join type is an inner join, so assignments with no agent drop
            // out. Distinct keeps one row per agent: an agent holding three rules yields its id
            // once.
            return QueryOver.Of<MonitoringRuleAssignedPoco>(() => rootPoco)
                .JoinAlias(() => rootPoco.Agent, () => agent)
                .Select(Projections.Distinct(Projections.Property(() => agent.Id)));
        }

        /// <summary>
        /// The AddJoinAlias.
        /// </summary>
        /// <param name="query">The query<see cref="IQueryOver{T, T}"/></param>
        /// <param name="alias">The alias<see cref="string"/></param>
        /// <param name="forceJoin">The forceJoin<see cref="bool"/></param>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
            // An alias name other than the two cases adds no join.
            switch (alias)
            {
                case "Agent":
                    JoinAgent(query);
                    break;
                case "MonitoringRule":
                    JoinMonitoringRule(query);
                    break;
            }
        }

        /// <summary>
        /// The JoinAgent.
        /// </summary>
        /// <param name="query">The query<see cref="IQueryOver{T, T}"/></param>
        private void JoinAgent<T>(IQueryOver<T, T> query) where T : Entity
        {
            MonitoringRuleAssignedPoco monitoringRuleAssigned = null;
            AgentPoco agent = null;
            
            // On a query over assignments the join starts from the root alias. Otherwise it starts
            // from the alias monitoringRuleAssigned, which the enclosing query must already have,
            // because the variable name becomes the alias name. The left outer join keeps
            // assignments whose agent is missing.
            if (typeof(T) == typeof(MonitoringRuleAssignedPoco))
            {
                query.JoinAlias(() => rootPoco.Agent, () => agent, JoinType.LeftOuterJoin);
            }
            else
            {
                query.JoinAlias(() => monitoringRuleAssigned.Agent, () => agent, JoinType.LeftOuterJoin);
            }
        }

        /// <summary>
        /// The JoinMonitoringRule.
        /// </summary>
        /// <param name="query">The query<see cref="IQueryOver{T, T}"/></param>
        private void JoinMonitoringRule<T>(IQueryOver<T, T> query) where T : Entity
        {
            MonitoringRuleAssignedPoco monitoringRuleAssigned = null;
            MonitoringRulePoco monitoringRulePoco = null;

            // Uses the same choice of starting alias as JoinAgent, and the left outer join keeps
            // assignments without a rule.
            if (typeof(T) == typeof(MonitoringRuleAssignedPoco))
            {
                query.JoinAlias(() => rootPoco.MonitoringRule, () => monitoringRulePoco, JoinType.LeftOuterJoin);
            }
            else
            {
                query.JoinAlias(() => monitoringRuleAssigned.MonitoringRule, () => monitoringRulePoco, JoinType.LeftOuterJoin);
            }
        }
    }
}
