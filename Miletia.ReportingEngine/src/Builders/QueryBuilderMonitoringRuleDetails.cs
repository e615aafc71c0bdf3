/*
 * Produces one extra report column for each monitoring rule listed for the current user, and each
 * column holds a per-agent rule state computed in SQL. InitializeProperties reads the rule list
 * from the shared static cache, registers a property per rule and stores a ready-made projection
 * under the same key; GetProperty only looks that key up. On MySQL the projection is an inlined
 * scalar subquery; otherwise it is a call built through CreateSqlFunction. Both forms take the
 * row's agent id.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Common;
using Miletia.Common.Manager.MonitoringRule;
using Miletia.Common.Manager.UserDataCache;
using Miletia.Dao.Dialect;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.ReportingEngine.Builders
{
    public class QueryBuilderMonitoringRuleDetails : QueryBuilder<MonitoringRulePoco>
    {
        /// <summary>
        /// For the agent in {0} and the rule in {1}, it yields '0' when the joined assignment row
        /// has no agent or is removed, '2' when the joined incident has Status 2, and '1'
        /// otherwise. Each placeholder occurs twice.
        /// </summary>
        private const string monitoringRuleValue = "SELECT CASE WHEN ruleassigned.Agent_Id is null or ruleassigned.Removed = 1 THEN '0' " +
                                                    "WHEN incident.Status = 2 THEN '2' " +
                                                    "ELSE '1' " +
                                                    "END " +
                                                    "FROM [wp_monitoring_rule] rules left outer join [wp_monitoring_rule_assigned] ruleassigned on ruleassigned.MonitoringRule_Id = rules.Id " +
                                                    " and ruleassigned.Agent_Id is null " +
                                                    "or (ruleassigned.Agent_Id = {0} and rules.id = ruleassigned.MonitoringRule_Id) " +
                                                    "left outer join [wp_incident_management] incident on rules.Id = incident.MonitoringRule_Id and (incident.Agent_Id = ruleassigned.Agent_Id or incident.Agent_Id is null) " +
                                                    "where rules.id = {1} and incident.Agent_Id is null " +
                                                    "or incident.Id = (SELECT max(Id) FROM [wp_incident_management] where Agent_Id = {0} and MonitoringRule_Id = {1})";

        /// <summary>
        /// monitoringRuleValue for MySQL, which quotes no name in brackets.
        /// </summary>
        private static readonly string monitoringRuleValueMySql = monitoringRuleValue.Replace("[", string.Empty).Replace("]", string.Empty);

        /// <summary>
        /// A field initializer runs before the base constructor, so this dictionary exists even
        /// when InitializeProperties is reached from there.
        /// </summary>
        private Dictionary<string, IProjection> ExtendedProjections = new Dictionary<string, IProjection>();

        public QueryBuilderMonitoringRuleDetails(ISession session, int userId)
            : base(session, null, userId)
        {
        }

        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
            // If no user is assigned, these columns are not needed
            if (currentUserId > 0)
            {
                List<MonitoringRuleColumnData> monitoringRuleColumns = MonitoringRuleColumns.GetData(currentUserId, true);
                foreach (MonitoringRuleColumnData column in monitoringRuleColumns)
                {
                    // String with the ID of the MonitoringRule
                    string monitoringName = string.Format("{0}{1}", "MonitoringRuleDetails", column.Id);

                    Property property = new Property(typeof(string), true, monitoringName);
                    property.LocalizationKey = column.RuleName;
                    devicesListProperties.Add(() => monitoringName.ToString(), property);

                    // A column Id of 7 gives the key MonitoringRuleDetails7, shared by the
                    // property and this entry. A repeated Id makes Dictionary.Add throw. Passing
                    // AgentPoco as T selects the rootPoco.Id branch.
                    ExtendedProjections.Add(monitoringName.ToString(), GetMonitoringRuleNameProjection<AgentPoco>(monitoringName, column.Id));
                }
            }
        }

        protected override IProjection GetProperty<T>(string projection)
        {
            // T is ignored because projections are fixed at initialization. Unknown names return
            // null, and so does every name when no user id was given.
            if (!ExtendedProjections.ContainsKey(projection))
            {
                return null;
            }

            return ExtendedProjections[projection];
        }


        private IProjection GetMonitoringRuleNameProjection<T>(string monitoringName, int monitoringRuleId)
        {
            AgentPoco agent = null;
            IProjection[] projectionAgentId;

            if (typeof(T) == typeof(AgentPoco))
            {
                projectionAgentId = new IProjection[] { Projections.Property(() => rootPoco.Id) };
            }
            else
            {
                projectionAgentId = new IProjection[] { Projections.Property(() => agent.Id) };
            }

            // On MySQL the SELECT is inlined as a scalar subquery, as the agent builder's columns are,
            // with the rule id as a second parameter.
            if (DialectExtensions.IsMySqlDialect)
            {
                return CreateSqlFunction<string>($"({string.Format(monitoringRuleValueMySql, "?1", "?2")})", projectionAgentId[0], Projections.Constant(monitoringRuleId));
            }

            // Here {0} becomes the @AgentId parameter and {1} becomes the rule id as literal text;
            // rule 12 gives rules.id = 12. The returned string is then called with the agent id
            // projection.
            string monitoringRule = CreateSqlFunction<string>(monitoringName, string.Format(monitoringRuleValue, "@AgentId", monitoringRuleId),
                                                              "@AgentId varchar(max)");
            return CreateSqlFunction<string>(monitoringRule, projectionAgentId);
        }

        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }

        /// <summary>
        /// Static, so every instance reads rule columns from one shared cache.
        /// </summary>
        public static MonitoringRuleColumnsCache MonitoringRuleColumns = new MonitoringRuleColumnsCache();
    }
}
