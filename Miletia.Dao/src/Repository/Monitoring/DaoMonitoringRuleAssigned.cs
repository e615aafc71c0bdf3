using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FluentNHibernate.Utils;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Miletia.Common.Logging;
using Miletia.Common.Monitoring;
using Miletia.Dao.Grids;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;

namespace Miletia.Dao.Repository.Monitoring
{
    /// <summary>
    /// Data Access Object for <see cref="MonitoringRuleAssignedPoco"/>
    /// </summary>
    public class DaoMonitoringRuleAssigned : DaoBase<MonitoringRuleAssignedPoco, int>
    {
        /// <summary>
        /// Class Constructor
        /// </summary>
        /// <param name="transaction">the current transaction</param>
        /// <param name="logger">the current logger</param>
        public DaoMonitoringRuleAssigned(DaoTransaction transaction, ILogger logger) : base(transaction, logger)
        {
        }

        /// <summary>
        /// Class Constructor
        /// </summary>
        /// <param name="transaction">the current transaction</param>
        public DaoMonitoringRuleAssigned(DaoTransaction transaction) : base(transaction, null)
        {
        }

        /// <summary>
        /// Get MonitoringRuleAssigned for a given Agent and MonitoringRule
        /// </summary>
        /// <param name="monitoringRule">not null monitoring rule to check</param>
        /// <param name="agent">not null agent to check</param>
        /// <returns>a MonitoringRuleAssigned</returns>
        public MonitoringRuleAssignedPoco Get(AgentPoco agent, MonitoringRulePoco monitoringRule)
        {
            // SingleOrDefault throws if more than one non-removed row exists for the same agent
            // and rule, so callers depend on at most one live assignment per pair.
            MonitoringRuleAssignedPoco monitoringRuleAssignedPoco = null;
            return session.QueryOver(() => monitoringRuleAssignedPoco)
                .Where(x => x.Removed == false)
                .And(x => x.MonitoringRule == monitoringRule)
                .And(x => x.Agent == agent)
                .SingleOrDefault<MonitoringRuleAssignedPoco>();
        }

        /// <summary>
        /// Get MonitoringRuleAssigned for a given Agent and MonitoringRule
        /// </summary>
        /// <param name="monitoringRule">not null monitoring rule to check</param>
        /// <param name="agent">not null agent to check</param>
        /// <returns>a MonitoringRuleAssigned</returns>
        public MonitoringRuleAssignedPoco GetAllAndRemoved(AgentPoco agent, MonitoringRulePoco monitoringRule)
        {
            MonitoringRuleAssignedPoco monitoringRuleAssignedPoco = null;
            // Removed rows are included here, so at most one row of any state may exist per agent
            // and rule, or SingleOrDefault throws.
            return session.QueryOver(() => monitoringRuleAssignedPoco)
                .Where(x => x.MonitoringRule == monitoringRule)
                .And(x => x.Agent == agent)
                .SingleOrDefault<MonitoringRuleAssignedPoco>();
        }

        /// <summary>
        /// Get MonitoringRuleAssigned for a given Agent and guid of rule
        /// </summary>
        /// <param name="ruleIdentifier">the identifier of the rule to check</param>
        /// <param name="agent">not null agent to check</param>
        /// <returns>a MonitoringRuleAssigned</returns>
        public MonitoringRuleAssignedPoco GetAllAndRemoved(AgentPoco agent, Guid ruleIdentifier)
        {
            MonitoringRuleAssignedPoco monitoringRuleAssignedPoco = null;
            MonitoringRulePoco monitoringRulePoco = null;
            // The join matches by rule Guid, which lets a caller look up an assignment without
            // first loading the rule.
            return session.QueryOver(() => monitoringRuleAssignedPoco)
                .JoinAlias(x => x.MonitoringRule, () => monitoringRulePoco)
                .Where(() => monitoringRulePoco.Guid == ruleIdentifier)
                .And(x => x.Agent == agent)
                .SingleOrDefault<MonitoringRuleAssignedPoco>();
        }

        /// <summary>
        /// Save or Update the MonitoringRuleAssigned
        /// </summary>
        /// <param name="entity">not null <see cref="MonitoringRuleAssignedPoco"/></param>
        public void SaveOrUpdate(MonitoringRuleAssignedPoco entity)
        {
            // The lookup ignores Removed rows, so an entity whose existing row is soft-deleted
            // goes to Save and not Update. Pairing it with a removed row needs GetAllAndRemoved.
            if (Get(entity.Agent, entity.MonitoringRule) != null)
            {
                session.Update(entity);
            }
            else
            {
                session.Save(entity);
            }
        }

        /// <summary>
        /// Get all the MonitoringRuleAssigned not Removed for a given rule
        /// </summary>
        /// <param name="monitoringRule">the monitoring rule to check</param>
        /// <returns>a list of MonitoringRuleAssigned</returns>
        public IList<MonitoringRuleAssignedPoco> GetAllNotRemovedFromRule(MonitoringRulePoco monitoringRule)
        {
            MonitoringRuleAssignedPoco monitoringRuleAssignedPoco = null;
            return session.QueryOver(() => monitoringRuleAssignedPoco)
                .Where(x => x.Removed == false)
                .And(x => x.MonitoringRule == monitoringRule)
                .List<MonitoringRuleAssignedPoco>();
        }

        /// <summary>
        /// Delete all MonitoringRuleAssigned in DB for the current monitoring rule
        /// </summary>
        /// <param name="monitoringRuleId">the id of the monitoring rule to check</param>
        /// <param name="assignedDeleted">the number of monitoring rule assigned deleted</param>
        public void DeleteAllForMonitoringRule(int monitoringRuleId, out long assignedDeleted)
        {
            // Any failure is logged and reported as zero rows deleted. Callers cannot tell a
            // failure apart from a rule that had no assignments.
            try
            {
                // This raw SQL deletes soft-removed rows as well as live ones. Because it runs
                // outside the session, any assignment entities already loaded in this session are
                // not updated.
                var query = "DELETE FROM wp_monitoring_rule_assigned WHERE MonitoringRule_Id = :monitoringRuleId;";
                var sqlQuery = session.CreateSQLQuery(query);
                sqlQuery.SetParameter("monitoringRuleId", monitoringRuleId);
                assignedDeleted = sqlQuery.ExecuteUpdate();
            }
            catch (Exception e)
            {
                string message = string.Format("Error during deleting monitoring rules assigned for the monitoring rule with id : {0} !", monitoringRuleId);
                logger.Error(message, e);
                assignedDeleted = 0;
            }
        }

        /// <summary>
        /// Get all the MonitoringRuleAssigned not Removed and not Unenrolled for a given rule
        /// </summary>
        /// <param name="monitoringRule">the monitoring rule to check</param>
        /// <returns>a list of MonitoringRuleAssigned</returns>
        public IList<MonitoringRuleAssignedPoco> GetAllFromRuleWithoutUnenrolledAndRemoved(MonitoringRulePoco monitoringRule)
        {
            MonitoringRuleAssignedPoco monitoringRuleAssignedPoco = null;
            AgentPoco agentPoco = null;
            // Three conditions must all hold: the assignment is live, the agent is not removed,
            // and the agent is Enrolled.
            return session.QueryOver(() => monitoringRuleAssignedPoco)
                .JoinAlias(x => x.Agent, () => agentPoco)
                .Where(x => x.Removed == false)
                .And(x => x.MonitoringRule == monitoringRule)
                .And(() => !agentPoco.Removed)
                .And(() => agentPoco.EnrollementState == EnrollementState.Enrolled)
                .List<MonitoringRuleAssignedPoco>();
        }

        /// <summary>
        /// Get all MonitoringRuleAssigned from a given <see cref="AgentPoco"/> not Removed
        /// </summary>
        /// <param name="agent">the agent to check the monitoring rule to</param>
        /// <returns>a list of MonitoringRuleAssigned</returns>
        public IList<MonitoringRuleAssignedPoco> GetAllFromAgent(AgentPoco agent)
        {
            MonitoringRuleAssignedPoco monitoringRuleAssignedPoco = null;
            return session.QueryOver(() => monitoringRuleAssignedPoco)
                .Where(x => x.Removed == false)
                .And(x => x.Agent == agent)
                .List();
        }

        /// <summary>
        /// Delete all the MonitoringRuleAssignedPoco in DB
        /// </summary>
        /// <param name="monitoringRuleAssignedPocos">a list of <see cref="MonitoringRuleAssignedPoco"/> to delete</param>
        public void DeleteAll(IList<MonitoringRuleAssignedPoco> monitoringRuleAssignedPocos)
        {
            // Each row is deleted on its own through the session, which means one delete per
            // entity and not a single bulk statement.
            foreach (var monitoringRuleAssignedPoco in monitoringRuleAssignedPocos)
            {
                Delete(monitoringRuleAssignedPoco);
            }
        }

        /// <summary>
        /// Delete all the MonitoringRuleAssignedPoco in DB for the given agent
        /// </summary>
        /// <param name="agent">a non null <see cref="AgentPoco"/></param>
        public void DeleteAllForAgent(AgentPoco agent)
        {
            if (agent != null)
            {
                // This bulk HQL delete skips per-entity deletion and removes removed and live rows
                // alike. A null agent does nothing.
                string hql = "DELETE MonitoringRuleAssignedPoco assignedRules WHERE assignedRules.Agent.Id = (:agentId)";
                IQuery query = session.CreateQuery(hql);
                query.SetParameter("agentId", agent.Id);
                query.ExecuteUpdate();
            }
        }

        /// <summary>
        /// Delete all the MonitoringRuleAssignedPoco in DB
        /// </summary>
        /// <param name="agentPocos">a non null and non empty list of <see cref="MonitoringRuleAssignedPoco"/> to delete</param>
        public void DeleteAll(IList<AgentPoco> agentPocos)
        {
            // A null or empty list does nothing, so IN never receives an empty parameter list.
            if (agentPocos != null && agentPocos.Count > 0)
            {
                string hql = "DELETE MonitoringRuleAssignedPoco assignedRules WHERE assignedRules.Agent.Id IN (:agentIds)";
                IQuery query = session.CreateQuery(hql);
                query.SetParameterList("agentIds", agentPocos.Select(x => x.Id));
                query.ExecuteUpdate();
            }
        }

        /// <summary>
        /// Get the list of <see cref="MonitoringRuleAssignedPoco"/> that not applies to a new target group for a given not null agentPoco
        /// </summary>
        /// <param name="agentPoco">not null <see cref="AgentPoco"/> to check</param>
        /// <param name="newTargetGroup">not null new target group<see cref="GroupManualPoco"/> </param>
        public IList<MonitoringRuleAssignedPoco> GetAllRulesAssignedOutOfScope(AgentPoco agentPoco, GroupManual newTargetGroup)
        {
            // The outer lookup already drops Removed assignments, so only the rule's Removed flag
            // and the group grant decide the outcome. Rules of any alert type other than Basic,
            // BasicMinMax and MinMax are never reported as out of scope, whatever their groups.
            return GetAllFromAgent(agentPoco).Where(x =>
            {
                if (x.MonitoringRule.TypeAlert == MonitorRuleTypeAlert.Basic ||
                    x.MonitoringRule.TypeAlert == MonitorRuleTypeAlert.BasicMinMax ||
                    x.MonitoringRule.TypeAlert == MonitorRuleTypeAlert.MinMax)
                {
                    return !x.MonitoringRule.Removed && !x.Removed &&
                           !ManagerCommon.IsGranted(x.MonitoringRule.GroupsGranted, newTargetGroup);
                }

                return false;
            }).ToList();
        }

        /// <summary>
        /// If a list of <see cref="AgentPoco"/> applies or not to a new target group.
        /// </summary>
        /// <param name="newTargetGroup">not null <see cref="GroupManualPoco"/></param>
        /// <param name="agentPocos">not null list of <see cref="AgentPoco"/></param>
        /// <param name="groupToMoved">null group, <see cref="GroupManualPoco"/> to move agent, mainly used for web function move group</param>
        /// <returns>false if it applies, true if not</returns>
        public bool IsOutOfScope(GroupManual newTargetGroup, List<AgentPoco> agentPocos, GroupManual groupToMoved = null)
        {
            // Any stops at the first agent that is out of scope, so agents after it are not
            // queried. An empty list returns false.
            return agentPocos.Any(x => IsOutOfScope(newTargetGroup, x, groupToMoved));
        }


        /// <summary>
        ///  if a list of <see cref="AgentPoco"/> applies or not to a new target group.
        /// </summary>
        /// <param name="newTargetGroup">not null <see cref="GroupManualPoco"/></param>
        /// <param name="agent">not null agent <see cref="AgentPoco"/>> </param>
        /// <param name="groupToMoved">null group, <see cref="GroupManualPoco"/> to move agent, mainly used for web function move group</param>
        /// <returns>false if it applies, true if not</returns>
        public bool IsOutOfScope(GroupManual newTargetGroup, AgentPoco agent, GroupManual groupToMoved = null)
        {
            var rulesAssignedNotGranted = GetAllRulesAssignedOutOfScope(agent, newTargetGroup);
            // When no group is being moved, any out-of-scope rule is enough. When a group is
            // moved, each such rule is checked again with the moved group also taken into account,
            // and only rules still not granted count.
            return groupToMoved == null ?
                rulesAssignedNotGranted.Any() : rulesAssignedNotGranted.Any(x => !ManagerCommon.IsGranted(x.MonitoringRule.GroupsGranted, newTargetGroup, groupToMoved));
        }

        /// <summary>
        /// Get the detached criteria for getting agents for a given rule
        /// </summary>
        /// <param name="agentAlias">agent alias</param>
        /// <param name="user">current user</param>
        /// <param name="ruleId">the rule id to check</param>
        private DetachedCriteria GetAgentsQuery<T>(Expression<Func<T>> agentAlias,
            UserPoco user, int? ruleId = null, MonitorRuleTypeAlert? alertType = null) where T : AgentEnrolledBasePoco
        {
            MonitoringRuleAssignedPoco entity = null;
            AgentPoco agentEntity = null;
            MonitoringRulePoco monitoringRuleEntity = null;

            // The inner subquery keeps only assignments that are not Removed and joins each to its
            // agent, so a soft-deleted assignment never makes an agent count as having the rule.
            var monitoringRuleAssignedQuery = QueryUtils.CreateCriteria<AgentPoco>(
                QueryUtils.CreateSubQuery<MonitoringRuleAssignedPoco>(() => entity)
                    .SetProjection(Projections.Id())
                    .Add(Restrictions.Eq(Projections.Property(() => entity.Removed), false)),
                () => entity.Agent, () => agentEntity
            );

            // The rule join adds the condition that the rule itself is not Removed, and the agent
            // id comparison ties the subquery to the outer agent alias, turning it into a
            // correlated EXISTS.
            var queryAgent = QueryUtils.CreateCriteria<MonitoringRulePoco>(
                monitoringRuleAssignedQuery
                    .Add(Restrictions.EqProperty(agentAlias.GetPropertyProjection(x => x.Id), Projections.Property(() => agentEntity.Id))),
                () => entity.MonitoringRule, () => monitoringRuleEntity
            )
                .Add(Restrictions.Eq(Projections.Property(() => monitoringRuleEntity.Removed), false));

            // With neither ruleId nor alertType set, any live assignment to any live rule is
            // enough for an agent to match.
            if (ruleId != null)
            {
                queryAgent.Add(Restrictions.Eq(Projections.Property(() => monitoringRuleEntity.Id), ruleId.Value));
            }

            if (alertType != null)
            {
                queryAgent.Add(Restrictions.Eq(Projections.Property(() => monitoringRuleEntity.TypeAlert), alertType.Value));
            }

            // The agent must match all three conditions: it is enrolled, the user's scope lets
            // that user see it, and at least one live assignment of a live rule exists for it.
            // Because EXISTS is used, an agent with several matching assignments is still returned
            // only once.
            return agentAlias
                .CreateQuery()
                .ApplyAgentEnrolledRestriction(agentAlias)
                .ApplyUserScope(agentAlias, user)
                .Add(Subqueries.Exists(queryAgent));
        }

        /// <summary>
        /// Count the number of possible agents for the given rule
        /// </summary>
        /// <param name="user">current user</param>
        /// <param name="ruleId">rule id to check</param>
        /// <returns>the number of agents</returns>
        public int CountAgents(UserPoco user, int ruleId)
        {
            AgentEnrolledViewPoco agent = null;
            return GetAgentsQuery(() => agent, user, ruleId).RowCount(session);
        }

        /// <summary>
        /// Count the number of possible agents for the given rule
        /// </summary>
        /// <param name="user">current user</param>
        /// <param name="alertType">rule alert type to check</param>
        /// <returns>the number of agents</returns>
        public int CountAgents(UserPoco user, MonitorRuleTypeAlert alertType)
        {
            AgentEnrolledViewPoco agent = null;
            return GetAgentsQuery(() => agent, user, null, alertType).RowCount(session);
        }

        /// <summary>
        /// Get the possible agents for the given rule
        /// </summary>
        /// <param name="ruleId">rule id to verify</param>
        /// <param name="user">current user</param>
        /// <param name="gridParameters">grid parameters for the list</param>
        /// <param name="totalRows">total rows returned by first query</param>
        public IList<RuleAgent> GetAgents(int ruleId, UserPoco user, GridParameters gridParameters, out int totalRows)
        {
            RuleAgent ruleAgent = null;
            AgentEnrolledNetworkViewPoco agent = null;

            var query = GetAgentsQuery(() => agent, user, ruleId)
                .SetProjection(Projections.ProjectionList()
                    .Add(Projections.Property(() => agent.Id).WithAlias(() => ruleAgent.Id))
                    .Add(Projections.Property(() => agent.MachineName).WithAlias(() => ruleAgent.HostName))
                    .Add(Projections.Property(() => agent.IpAddress).WithAlias(() => ruleAgent.IpAddress))
                )
                .SetResultTransformer(Transformers.AliasToBean<RuleAgent>());

            // totalRows comes from the paging helper, so it holds the full matching count while
            // the returned list holds only the requested grid page.
            return QueryUtils.List<AgentEnrolledNetworkViewPoco, RuleAgent>(query, () => agent, session, out totalRows, gridParameters);
        }

        /// <summary>
        /// Check if a given <see cref="AgentPoco"/> has the rule with Id=<param name="ruleId"></param> assigned
        /// </summary>
        /// <param name="agent">the <see cref="AgentPoco"/> on which to check</param>
        /// <param name="ruleId">the rule id to check</param>
        public bool CheckIfAgentHasRule(AgentPoco agent, int ruleId)
        {
            MonitoringRuleAssignedPoco monitoringRuleAssignedPoco = null;

            // Soft-removed assignments are not counted. The rule's own Removed flag is not checked
            // here, unlike in GetAgentsQuery.
            return session
                .QueryOver(() => monitoringRuleAssignedPoco)
                .Where(x => x.Removed == false)
                .And(x => x.Agent == agent)
                .And(x => x.MonitoringRule.Id == ruleId)
                .RowCount() > 0;

        }
    }
}
