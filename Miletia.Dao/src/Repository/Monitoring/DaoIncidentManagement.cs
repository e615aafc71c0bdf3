/*
 * Reads and deletes monitoring incidents through the NHibernate session inherited from DaoBase.
 * Each query method builds its own query, and nothing is shared between calls except that session.
 * Simple lookups return open incidents by agent and rule, single incidents by id, or open
 * incidents that overlap a date. The paged methods run a count first and then a windowed query
 * over the same filters. The grid and dashboard methods combine QueryUtils helpers: they join the
 * agent/incident view to incidents and their monitoring rules, narrow by user scope, breadcrumb or
 * enrollment, and project columns by alias into flat result classes. The counting, deleting and
 * dashboard methods catch exceptions and return an empty or zero result instead of throwing.
 */
using Miletia.Dao.Models.Monitoring;
using Miletia.Common.Logging;
using Miletia.Dao.Utils;
using Miletia.Dao.Utils.Models;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Monitoring.ReadOnly;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Dao.Grids;
using Miletia.Manager.Common.Utils;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion.Lambda;
using NHibernate.Transform;
using System.Linq;
using IQuery = NHibernate.IQuery;

namespace Miletia.Dao.Repository.Monitoring
{
    /// <summary>
    ///     Miletia specific IncidentManagement data access object (contains all
    ///     specialized queries on IncidentManagement).
    /// </summary>
    public class DaoIncidentManagement : DaoBase<IncidentManagementPoco, int>
    {
        #region Constructor

        /// <summary>
        /// Passes the transaction and logger on to DaoBase; the catch blocks below write to this
        /// logger.
        /// </summary>
        public DaoIncidentManagement(DaoTransaction transaction, ILogger logger) : base(transaction, logger)
        {
        }


        /// <summary>
        /// Passes no logger to the base and keeps only the transaction.
        /// </summary>
        public DaoIncidentManagement(DaoTransaction transaction) : base(transaction, null)
        {
        }

        #endregion

        /// <summary>
        /// Returns one page of incidents for the public API, limited by the scope built from the
        /// user and optionally by status or to unacknowledged incidents. totalCount receives the
        /// number of matches across all pages.
        /// </summary>
        public virtual IList<PublicIncident> GetPublicPage(
            UserPoco user,
            IncidentManagementStatus? status,
            bool onlyNotAcknowledged,
            int page,
            int pageSize,
            out int totalCount)
        {
            // The scope supplies the WHERE fragments for the agent and rule aliases and binds
            // their parameters through Bind. It is disposed when the block ends, so both queries
            // are built and run inside it.
            using (var queryScope = new PublicApiQueryScope(user, session))
            {
                // The same FROM/WHERE text feeds both the count query and the page query, so the
                // total and the page use identical filters.
                string fromClause = " from IncidentManagementPoco incident " +
                                    "join incident.Agent agent " +
                                    "join incident.MonitoringRule rule " +
                                    "where " + queryScope.Agent("agent") + " and " +
                                    queryScope.MonitoringRule("rule");
                // The :status placeholder is added only when a status is given, so each query
                // below sets that parameter under the same condition.
                if (status != null)
                {
                    fromClause += " and incident.Status = :status";
                }
                if (onlyNotAcknowledged)
                {
                    fromClause += " and incident.Ack = false";
                }

                // The count query is bound on its own because each IQuery carries its own
                // parameters.
                var countQuery = queryScope.Bind(session.CreateQuery("select count(incident.Id)" + fromClause));
                if (status != null)
                {
                    countQuery.SetParameter("status", status.Value);
                }
                // The HQL count comes back as a long and is narrowed to int for the out value.
                totalCount = Convert.ToInt32(countQuery.UniqueResult<long>());
                // Page numbers below 1 are treated as 1. The 1L makes the product a long so a
                // large page cannot wrap around. For page 3 and pageSize 20, startRow is 40.
                long startRow = (Math.Max(page, 1) - 1L) * pageSize;
                // With totalCount 35, page 3 of 20 starts at row 40 and returns an empty list
                // without running the page query. A count of 0 always ends here. The int.MaxValue
                // test keeps the later cast to int in range.
                if (startRow >= totalCount || startRow > int.MaxValue)
                {
                    return new List<PublicIncident>();
                }

                // Each column alias matches a PublicIncident property name, which AliasToBean
                // needs to fill the objects. Ordering by Id keeps page boundaries stable between
                // requests.
                var query = queryScope.Bind(session.CreateQuery(
                    "select incident.Id as Id, incident.Status as Status, incident.StartDate as StartDate, incident.EndDate as EndDate, incident.Ack as Ack, incident.Comment as Comment, incident.ClosedBy as ClosedBy, incident.Duration as Duration, " +
                    "agent.Id as AgentId, agent.MachineName as Hostname, agent.IpAddress as IpAddress, " +
                    "rule.Name as RuleName, rule.AlertLevel as AlertLevel" + fromClause + " order by incident.Id"));
                if (status != null)
                {
                    query.SetParameter("status", status.Value);
                }

                // Skips startRow rows and returns at most pageSize incidents.
                return query
                    .SetFirstResult((int)startRow)
                    .SetMaxResults(pageSize)
                    .SetResultTransformer(Transformers.AliasToBean<PublicIncident>())
                    .List<PublicIncident>();
            }
        }

        /// <summary>
        /// Returns incidents matching an optional predicate, one page at a time. A null predicate
        /// matches every incident, and a pageSize of zero or less returns all matches unpaged.
        /// </summary>
        public virtual IList<IncidentManagementPoco> GetAll(Expression<Func<IncidentManagementPoco, bool>> predicate, int page, int pageSize, out int totalCount)
        {
            IQueryOver<IncidentManagementPoco, IncidentManagementPoco> queryOver;
            if (predicate != null)
                queryOver = session.QueryOver<IncidentManagementPoco>().Where(predicate);
            else
                queryOver = session.QueryOver<IncidentManagementPoco>();

            // The count is read before Skip and Take are applied, so totalCount covers all
            // matching rows, not just the page.
            totalCount = queryOver.RowCount();

            if (pageSize > 0)
            {
                // A page of zero or less is read as the first page; page 3 with pageSize 10 skips
                // 20 rows and takes 10.
                if (page <= 0)
                    page = 1;

                queryOver.Skip((page - 1) * pageSize).Take(pageSize);
            }


            return queryOver.List();
        }

        /// <summary>
        /// Returns every incident whose status is Open, with no scope filter.
        /// </summary>
        public virtual IList<IncidentManagementPoco> GetAllActive()
        {
            return session.QueryOver<IncidentManagementPoco>()
                .Where(t => t.Status == IncidentManagementStatus.Open)
                .List();
        }

        /// <summary>
        /// Returns the open incidents of one agent. The agent is compared as an entity, so
        /// NHibernate matches on its identifier.
        /// </summary>
        public IList<IncidentManagementPoco> GetAllActiveForAgent(AgentPoco agent)
        {
            var queryOver = session.QueryOver<IncidentManagementPoco>()
                    .Where(x => x.Agent == agent)
                .And(t => t.Status == IncidentManagementStatus.Open)
            ;

            return queryOver.List<IncidentManagementPoco>();
        }

        /// <summary>
        /// Returns incidents that overlap endDate: they started on or before it and either ended
        /// after it or are still open. Users who are not super admins see only incidents whose
        /// agent group id is in scope.
        /// </summary>
        public IList<IncidentManagementPoco> GetAllActiveFromDate(int[] scope, UserPoco user, DateTime endDate)
        {
            // Alias holder for the agent join; it stays null and only names the alias in the
            // lambdas.
            AgentPoco agent = null;

            // Get all incident that started before the end date and 
            // either ended after or are still active
            IQueryOver<IncidentManagementPoco, IncidentManagementPoco> query = session.QueryOver<IncidentManagementPoco>()
                .Where(t => t.StartDate <= endDate)
                .And(t => t.EndDate > endDate || t.Status == IncidentManagementStatus.Open);

            // Super admins skip the join and see incidents for every agent.
            if (!ManagerCommon.IsSuperAdmin(user))
            {
                // Joins the agent so its Group can be tested; the join exists only on this branch.
                query.JoinAlias(x => x.Agent, () => agent);
                // Keeps incidents whose agent's group id is one of the scope ids.
                ICriterion restriction = Restrictions.On(() => agent.Group.Id).IsIn(scope);
                // Users with HasUnassigned also see incidents of agents with no group. These are
                // added with OR, so the IsIn test does not remove them.
                if (user.HasUnassigned)
                {
                    restriction = Restrictions.Or(restriction, Restrictions.IsNull(Projections.Property(() => agent.Group)));
                }
                // Appended to the overlap conditions with AND.
                query.And(restriction);
            }

            return query.List<IncidentManagementPoco>();
        }

		/// <summary>
		/// Builds the incident grid. It joins the agent/incident view to incidents and their rules,
		/// narrows by user scope, Android exclusion and breadcrumb, and projects each row into
		/// IncidentManagementModel with an alert count. It then hands gridParameters, the field
		/// converter and totalRows to QueryUtils.List, which runs the query.
		/// </summary>
		public IList<IncidentManagementModel> GetAll(UserPoco user, GridParameters gridParameters, int? breadcrumbGroup,
		                                             Guid? breadcrumbDevice, bool excludeAndroidAgents, out int totalRows)
		{
		    // These null variables are alias holders: the lambdas only use them to name aliases,
		    // and they are never assigned.
		    IncidentManagementModel model = null;
		    IncidentManagementViewPoco entity = null;	// Read-only joint agent/incident entity
		    IncidentManagementPoco incidentEntity = null;	// Source table
		    MonitoringRulePoco monitoringRuleEntity = null;	// Joined table

            // To extract the number of alerts in the subquery
            IProjection startDate = Projections.Property(() => incidentEntity.StartDate);
            IProjection endDate = Projections.Property(() => incidentEntity.EndDate);

            // Alias holders for the alert subquery and its rule and agent joins, kept apart from
            // the outer aliases.
            MonitoringAlertPoco subEntity = null; // Joined to table
            MonitoringRulePoco subMonitoringRuleEntity = null; // Joined to table
            AgentPoco subAgentEntity = null; // Joined to table
            // Counts alerts for the row's rule and for the agent whose Id equals the view's Id,
            // starting at the incident StartDate. When StartDate is greater than EndDate, the
            // window runs to the current UTC date; otherwise it stops at EndDate, with both ends
            // inclusive. For an incident from 10:00 to 12:00, alerts at 10:00 and 12:00 count, but
            // one at 12:01 does not.
            DetachedCriteria numberAlertsDetachedCriteria = QueryUtils.CreateCriteria(
                QueryUtils.CreateCriteria(
                    QueryUtils.CreateSubQuery<MonitoringAlertPoco>(() => subEntity),
                    () => subEntity.MonitoringRule, () => subMonitoringRuleEntity),
                () => subEntity.Agent, () => subAgentEntity)
                .SetProjection(Projections.RowCount())
                .Add(Restrictions.EqProperty(Projections.Property(() => subMonitoringRuleEntity.Id), Projections.Property(() => monitoringRuleEntity.Id)))
                .Add(Restrictions.EqProperty(Projections.Property(() => subAgentEntity.Id), Projections.Property(() => entity.Id)))
                .Add(Restrictions.GeProperty(Projections.Property(() => subEntity.DateAlert), startDate))
                .Add(Restrictions.Disjunction()
                .Add(Restrictions.Conjunction()
                    .Add(Restrictions.GtProperty(startDate, endDate))
                    .Add(Restrictions.LeProperty(Projections.Property(() => subEntity.DateAlert), QueryUtils.CurrentUtcDateProjection))
                )
                .Add(Restrictions.Conjunction()
                    .Add(Restrictions.LeProperty(startDate, endDate))
                    .Add(Restrictions.LeProperty(Projections.Property(() => subEntity.DateAlert), endDate))
                )
            );
            // Wrapped once so the same subquery is both selected as NumberAlerts and returned by
            // the field converter.
            IProjection numberAlertsProjection = Projections.SubQuery(numberAlertsDetachedCriteria);

		    // Maps a grid field name to a projection on the matching alias. Names not listed fall
		    // back to an incident property of that name, looked up by QueryUtils.FindProperty.
		    var propertyConverter = new ProjectionBuilder(field =>
		    {
                switch (field)
                {
                    case "AlertLevel":
                        return new TypedProjection<MonitorRuleAlertLevel>(() => monitoringRuleEntity.AlertLevel);
                    case "RuleName":
                        return new TypedProjection<string>(() => monitoringRuleEntity.Name);
                    case "Hostname":
                        return new TypedProjection<string>(() => entity.MachineName);
                    case "IpAddress":
                        return new TypedProjection<string>(() => entity.IpAddress);
                    case "NumberAlerts":
                        return new TypedProjection<int>(numberAlertsProjection);
                    default:
                        return QueryUtils.FindProperty<IncidentManagementPoco>(() => incidentEntity, field);
                }
            });

            // The helpers wrap from the inside out: the view query is created, joined to incidents
            // and then rules, scoped by user, restricted for Android, then by breadcrumb. Each
            // projection alias names an IncidentManagementModel property for AliasToBean.
            return QueryUtils.List<IncidentManagementPoco, IncidentManagementModel>(
                QueryUtils.ApplyBreadcrumb(
                    QueryUtils.ApplyAndroidRestrictions(
                        QueryUtils.ApplyUserScope(
                            QueryUtils.ApplyUserScope(
                                QueryUtils.CreateCriteria(
                                    QueryUtils.CreateCriteria(
                                        QueryUtils.CreateQuery<IncidentManagementViewPoco>(() => entity),
                                        () => entity.Incidents,
                                        () => incidentEntity),
                                    () => incidentEntity.MonitoringRule,
                                    () => monitoringRuleEntity),
                                () => entity, user),
                            () => entity, user),
                        () => entity, excludeAndroidAgents),
                    () => entity, breadcrumbGroup, breadcrumbDevice)
                .SetProjection(Projections.ProjectionList()
                    .Add(Projections.Property(() => incidentEntity.Id).WithAlias(() => model.Id))
                    .Add(Projections.Property(() => entity.AgentIdentifier).WithAlias(() => model.AgentIdentifier))
                    .Add(Projections.Property(() => entity.MachineName).WithAlias(() => model.Hostname))
                    .Add(Projections.Property(() => entity.IpAddress).WithAlias(() => model.IpAddress))
                    .Add(Projections.Property(() => monitoringRuleEntity.Name).WithAlias(() => model.RuleName))
                    .Add(Projections.Property(() => monitoringRuleEntity.AlertLevel).WithAlias(() => model.AlertLevel))
                    .Add(Projections.Property(() => incidentEntity.Ack).WithAlias(() => model.Ack))
                    .Add(Projections.Property(() => incidentEntity.EndDate).WithAlias(() => model.EndDate))
                    .Add(Projections.Property(() => incidentEntity.StartDate).WithAlias(() => model.StartDate))
                    .Add(Projections.Property(() => incidentEntity.Status).WithAlias(() => model.Status))
                    .Add(Projections.Property(() => incidentEntity.ClosedBy).WithAlias(() => model.ClosedBy))
                    .Add(Projections.Property(() => incidentEntity.AlertSummary).WithAlias(() => model.AlertSummary))
                    .Add(Projections.Property(() => incidentEntity.Duration).WithAlias(() => model.Duration))
                    .Add(Projections.Property(() => incidentEntity.Comment).WithAlias(() => model.Comment))
                    .Add(numberAlertsProjection.WithAlias(() => model.NumberAlerts))
                )
                .SetResultTransformer(Transformers.AliasToBean<IncidentManagementModel>()),
                () => incidentEntity, session, out totalRows, gridParameters, propertyConverter, () => incidentEntity.Id);
        }

		/// <summary>
		/// Counts one agent's unacknowledged incidents, grouped by rule alert level, giving one
		/// AlertLevelCounter per level present. Levels with no incidents are absent. The view query
		/// first passes through ApplyAgentEnrolledRestriction.
		/// </summary>
		public IList<AlertLevelCounter> CountIncidentsNotAcked(AgentPoco agent)
        {
            AlertLevelCounter result = null;
            IncidentManagementViewPoco entity = null;	// Read-only joint agent/incident entity
            IncidentManagementPoco incidentEntity = null;	// Source table
            MonitoringRulePoco monitoringRuleEntity = null;	// Joined table

			// Any failure, including a null agent reaching agent.Id, is logged and turned into an
			// empty array, so callers cannot tell an error from zero incidents.
			try
			{
                // The view's Id is compared to agent.Id, the join to incidents keeps rows where
                // Ack is false, and the rule join supplies AlertLevel for grouping and counting.
                return QueryUtils.CreateCriteria(QueryUtils.CreateCriteria(
                                QueryUtils.ApplyAgentEnrolledRestriction(QueryUtils.CreateQuery<IncidentManagementViewPoco>(() => entity), () => entity)
                                    .Add(Restrictions.Eq(Projections.Property(() => entity.Id), agent.Id)),
                            () => entity.Incidents,
                            () => incidentEntity)
                            .Add(Restrictions.Eq(Projections.Property(() => incidentEntity.Ack), false)),
                        () => incidentEntity.MonitoringRule,
                        () => monitoringRuleEntity)
                        .SetProjection(Projections.ProjectionList()
                            .Add(Projections.Group(() => monitoringRuleEntity.AlertLevel).WithAlias(() => result.AlertLevel))
                            .Add(Projections.Count(() => monitoringRuleEntity.AlertLevel).WithAlias(() => result.Count)))
                        .SetResultTransformer(Transformers.AliasToBean<AlertLevelCounter>())
                        .GetExecutableCriteria(session)
                        .List<AlertLevelCounter>();
			}
			catch (Exception exception)
			{
				logger.Error("Error during counting incidents !", exception);
				return Array.Empty<AlertLevelCounter>();
			}
		}

        /// <summary>
        /// Same grouping as the agent overload, but over every agent visible through the user's
        /// scope rather than a single agent.
        /// </summary>
        public IList<AlertLevelCounter> CountIncidentsNotAcked(UserPoco user)
        {
            AlertLevelCounter result = null;
            IncidentManagementViewPoco entity = null;	// Read-only joint agent/incident entity
            IncidentManagementPoco incidentEntity = null;	// Source table
            MonitoringRulePoco monitoringRuleEntity = null;	// Joined table

            // As in the agent overload, errors are logged and become an empty array.
            try
            {
                return QueryUtils.CreateCriteria(QueryUtils.CreateCriteria(
                        QueryUtils.ApplyUserScope(
                            QueryUtils.ApplyAgentEnrolledRestriction(QueryUtils.CreateQuery<IncidentManagementViewPoco>(() => entity), () => entity),
                            () => entity, user),
                        () => entity.Incidents,
                        () => incidentEntity)
                        .Add(Restrictions.Eq(Projections.Property(() => incidentEntity.Ack), false)),
                    () => incidentEntity.MonitoringRule,
                    () => monitoringRuleEntity)
                    .SetProjection(Projections.ProjectionList()
                        .Add(Projections.Group(() => monitoringRuleEntity.AlertLevel).WithAlias(() => result.AlertLevel))
                        .Add(Projections.Count(() => monitoringRuleEntity.AlertLevel).WithAlias(() => result.Count)))
                    .SetResultTransformer(Transformers.AliasToBean<AlertLevelCounter>())
                    .GetExecutableCriteria(session)
                    .List<AlertLevelCounter>();
            }
            catch (Exception exception)
            {
                logger.Error("Error during counting incidents !", exception);
                return Array.Empty<AlertLevelCounter>();
            }
        }

        /// <summary>
        /// Returns the open incident for this agent and rule id, or null. SingleOrDefault throws if
        /// more than one open incident matches, so callers rely on at most one open incident per
        /// agent and rule.
        /// </summary>
        public IncidentManagementPoco GetActiveForAgentAndRule(AgentPoco agent, int monitoringRulePocoId)
        {
            return session.QueryOver<IncidentManagementPoco>()
                .Where(t => t.Status == IncidentManagementStatus.Open)
                .And(t => t.Agent == agent)
                .And(t => t.MonitoringRule.Id == monitoringRulePocoId)
                .SingleOrDefault();
        }

        /// <summary>
        /// Same lookup, with the rule given as an entity and matched on its identifier.
        /// </summary>
        public IncidentManagementPoco GetActiveForAgentAndRule(AgentPoco agent, MonitoringRulePoco monitoringRulePoco)
        {
            return session.QueryOver<IncidentManagementPoco>()
                .Where(t => t.Status == IncidentManagementStatus.Open)
                .And(t => t.Agent == agent)
                .And(t => t.MonitoringRule == monitoringRulePoco)
                .SingleOrDefault();
        }

        /// <summary>
        ///   Get the last closed incident for the agent and rule.
        /// </summary>
        /// <param name="agent"> The agent. </param>
        /// <param name="monitoringRulePoco"> The rule. </param>
        /// <returns> The closed incident or null. </returns>
        public IncidentManagementPoco GetLastActiveForAgentAndRule(AgentPoco agent, MonitoringRulePoco monitoringRulePoco)
        {
            // Loads every closed incident for the pair, newest EndDate first, and takes the first
            // one, or null when there are none.
            return session.QueryOver<IncidentManagementPoco>()
                .Where(t => t.Status == IncidentManagementStatus.Closed)
                .And(t => t.Agent == agent)
                .And(t => t.MonitoringRule == monitoringRulePoco)
                .OrderBy(t => t.EndDate).Desc
                .List().FirstOrDefault();
        }

        /// <summary>
        /// Returns the incident with this id, or null if none exists.
        /// </summary>
        public virtual IncidentManagementPoco GetIncidentFromId(int incidentId)
        {
            return session.QueryOver<IncidentManagementPoco>()
                .Where(i => i.Id == incidentId)
                .SingleOrDefault();
        }

        /// <summary>
        /// Fetch the starting date of the incident.
        /// </summary>
        /// <param name="incidentId">The incident id.</param>
        /// <returns>The starting date.</returns>
        public DateTime GetIncidentStartingDate(int incidentId)
        {
            // Projects only StartDate; when no incident has the id, the result is
            // default(DateTime), not null.
            return session.QueryOver<IncidentManagementPoco>().Select(x => x.StartDate)
                .Where(t => t.Id == incidentId)
                .SingleOrDefault<DateTime>();
        }

        /// <summary>
        /// Delete all incidents for a monitoring rule.
        /// </summary>
        /// <param name="monitoringRuleId">The id for the monitoring rule.</param>
        /// <param name="incidentsDeleted">The number of incidents deleted.</param>
        public void DeleteAllForMonitoringRule(int monitoringRuleId, out long incidentsDeleted)
        {
            // Runs raw SQL against the table, so NHibernate mappings, cascades and entities
            // already loaded in this session are bypassed.
            try
            {
                string sqlQuery = "DELETE FROM wp_incident_management WHERE MonitoringRule_Id = :monitoringRuleId;";

                ISQLQuery query = session.CreateSQLQuery(sqlQuery);
                query.SetParameter("monitoringRuleId", monitoringRuleId);
                // ExecuteUpdate returns the number of rows the database reports as deleted.
                incidentsDeleted = query.ExecuteUpdate();
            }
            catch (Exception exc)
            {
                // On failure, the error is logged with the rule id and the count is set to 0
                // without rethrowing, so an error looks like a delete that removed nothing.
                string strException = string.Format("Error during deleting incident managements for the monitoring rule with id : {0} !", monitoringRuleId);
                logger.Error(strException, exc);
                incidentsDeleted = 0;
            }
        }

        /// <summary>
        /// Delete all closed incidents for a monitoring rule.
        /// </summary>
        /// <param name="minDate">Minimum ending date.</param>
        /// <param name="monitoringRuleId">The id for the monitoring rule.</param>
        /// <param name="incidentsDeleted">The number of incidents deleted.</param>
        public void DeleteForMonitoringRuleOlderThan(int monitoringRuleId, DateTime minDate, out long incidentsDeleted)
        {
            try
            {
                // The cutoff is sent as text with seconds precision, so fractional seconds are
                // dropped before the database compares it with EndDate.
                string minDateString = minDate.ToString("yyyy-MM-dd HH:mm:ss");
                // Removes only rows for the rule with Status 1 and EndDate strictly before the
                // cutoff; an incident ending exactly at minDate is kept.
                string sqlQuery = "DELETE FROM wp_incident_management WHERE MonitoringRule_Id = :monitoringRuleId AND Status = 1 AND EndDate < :minDate;";

                ISQLQuery query = session.CreateSQLQuery(sqlQuery);
                query.SetParameter("monitoringRuleId", monitoringRuleId);
                query.SetParameter("minDate", minDateString);
                incidentsDeleted = query.ExecuteUpdate();
            }
            catch (Exception exc)
            {
                // Same handling as above: log with the rule id, report 0, and do not rethrow.
                string strException = string.Format("Error during deleting incident managements for the monitoring rule with id : {0} !", monitoringRuleId);
                logger.Error(strException, exc);
                incidentsDeleted = 0;
            }
        }

        /// <summary>
        /// Delete all acknowledged incidents for a monitoring rule.
        /// </summary>
        /// <param name="minDate">Minimum ending date.</param>
        /// <param name="monitoringRuleId">The id for the monitoring rule.</param>
        /// <param name="incidentsDeleted">The number of incidents deleted.</param>
        public void DeleteAckedForMonitoringRuleOlderThan(int monitoringRuleId, DateTime minDate, out long incidentsDeleted)
        {
            try
            {
                // Same text format for the cutoff as the Status-based delete.
                string minDateString = minDate.ToString("yyyy-MM-dd HH:mm:ss");
                // Same cutoff rule as above, but rows are selected by Ack 1 whatever their Status.
                string sqlQuery = "DELETE FROM wp_incident_management WHERE MonitoringRule_Id = :monitoringRuleId AND Ack = 1 AND EndDate < :minDate;";

                ISQLQuery query = session.CreateSQLQuery(sqlQuery);
                query.SetParameter("monitoringRuleId", monitoringRuleId);
                query.SetParameter("minDate", minDateString);
                incidentsDeleted = query.ExecuteUpdate();
            }
            catch (Exception exc)
            {
                // Failure is logged and reported as 0 deleted, as in the other deletes.
                string strException = string.Format("Error during deleting incident managements for the monitoring rule with id : {0} !", monitoringRuleId);
                logger.Error(strException, exc);
                incidentsDeleted = 0;
            }
        }

        /// <summary>
        /// Get all incidents already in database for a user and a devices
        /// </summary>
        /// <param name="user">User requesting the data.</param>
        /// <param name="breadcrumbGroup">Group of agents requesting the incidents.</param>
        /// <param name="breadcrumbDevice">Agent requesting the incidents.</param>
        /// <param name="status">Status of the incidents.</param>
        /// <returns>A list of incident details.</returns>
        public IList<IncidentDetails> GetIncidentsForDashboard(UserPoco user, int? breadcrumbGroup, Guid breadcrumbDevice, IncidentManagementStatus status)
        {
            // Alias holders for the breadcrumb query, its joined incidents, their rules and the
            // projected result.
            IncidentDashboardPoco incidentDashboard = null;
            IncidentManagementPoco incidentManagement = null;
            MonitoringRulePoco monitoringRule = null;
            IncidentDetails incidentDetails = null;

            try
            {
                // InitBreadcrumbQuery supplies the base query for the user and breadcrumb.
                // Incidents are joined, then their rules, keeping only incidents with the given
                // status and Ack false. Three columns are projected into IncidentDetails by alias,
                // with no ordering.
                return QueryUtils.CreateCriteria(QueryUtils.CreateCriteria(InitBreadcrumbQuery(() => incidentDashboard, user, breadcrumbGroup, breadcrumbDevice), () => incidentDashboard.Incidents, () => incidentManagement),
                           () => incidentManagement.MonitoringRule, () => monitoringRule)
                       .Add(Restrictions.Eq(Projections.Property(() => incidentManagement.Status), status))
                    .Add(Restrictions.Eq(Projections.Property(() => incidentManagement.Ack), false))
                       .SetProjection(
                           Projections.Property(() => incidentManagement.Status).WithAlias(() => incidentDetails.Status),
                           Projections.Property(() => monitoringRule.AlertLevel).WithAlias(() =>
                                                                                           incidentDetails.AlertLevel),
                           Projections.Property(() => incidentManagement.StartDate).WithAlias(() => incidentDetails.StartDate))
                       .SetResultTransformer(Transformers.AliasToBean<IncidentDetails>())
                       .List<IncidentDetails>();
            }
            catch (Exception)
            {
                // Errors are swallowed without logging and yield an empty list.
                return new List<IncidentDetails>();
            }
        }

        /// <summary>
        /// Get all incidents already in database for a user a device and a date value
        /// </summary>
        /// <param name="user">User requesting the data.</param>
        /// <param name="breadcrumbGroup">Group of agents requesting the incidents.</param>
        /// <param name="breadcrumbDevice">Agent requesting the incidents.</param>
        /// <param name="startDate">Lower bound of the incident starting date.</param>
        /// <param name="endDate">Upper bound of the incident starting date.</param>
        /// <returns>A list of incident details.</returns>
        public IList<IncidentDetails> GetIncidentsHistoryForDashboard(UserPoco user, int? breadcrumbGroup, Guid breadcrumbDevice, DateTime startDate, DateTime endDate)
        {
            // Same alias holders as the status variant.
            IncidentDashboardPoco incidentDashboard = null;
            IncidentManagementPoco incidentManagement = null;
            MonitoringRulePoco monitoringRule = null;
            IncidentDetails incidentDetails = null;

            try
            {
                // Unlike the status variant, any status is kept. Between includes both startDate
                // and endDate, and rows come back ordered by StartDate ascending.
                return QueryUtils.CreateCriteria(QueryUtils.CreateCriteria(InitBreadcrumbQuery(() => incidentDashboard, user, breadcrumbGroup, breadcrumbDevice), () => incidentDashboard.Incidents, () => incidentManagement),
                           () => incidentManagement.MonitoringRule, () => monitoringRule)
                    .Add(Restrictions.Eq(Projections.Property(() => incidentManagement.Ack), false))
                    .Add(Restrictions.Between(Projections.Property(() => incidentManagement.StartDate), startDate, endDate))
                    .AddOrder(Order.Asc(Projections.Property(() => incidentManagement.StartDate)))
                   .SetProjection(
                       Projections.Property(() => incidentManagement.Status).WithAlias(() => incidentDetails.Status),
                       Projections.Property(() => monitoringRule.AlertLevel).WithAlias(() => incidentDetails.AlertLevel),
                       Projections.Property(() => incidentManagement.StartDate).WithAlias(() => incidentDetails.StartDate))
                   .SetResultTransformer(Transformers.AliasToBean<IncidentDetails>())
                   .List<IncidentDetails>();
            }
            catch (Exception)
            {
                // As above, any error becomes an empty list and nothing is logged.
                return new List<IncidentDetails>();
            }
        }
    }
}
