using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Miletia.Dao.Grids;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.WebManager;
using System;
using Miletia.Manager.Common.Domain.Monitoring.ReadOnly;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Dao.Repository.Monitoring
{
    /// <summary>
    /// Data Access Object
    /// Handles monitoring rule alert data
    /// </summary>
    public class DaoMonitoringRuleAlert : DaoBase<MonitoringAlertPoco, int>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="transaction">transaction</param>
        /// <param name="logger">Logger</param>
        public DaoMonitoringRuleAlert(DaoTransaction transaction, ILogger logger) : base(transaction, logger) { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="transaction">transaction</param>
        public DaoMonitoringRuleAlert(DaoTransaction transaction) : base(transaction, null) { }

        /// <summary>
        /// Get all agent alerts given an incident management and a user.
        /// </summary>
        /// <param name="incidentManagement">Incident management</param>
        /// <param name="user">User</param>
        /// <param name="gridParameters">Grid parameters</param>
        /// <param name="totalRows">Returns the total rows</param>
        /// <returns>List of alerts found</returns>
        /// <exception cref="System.ArgumentNullException">The incident management is null</exception>
        public IList<MonitoringAlertPoco> GetAll(IncidentManagementPoco incidentManagement, UserPoco user, GridParameters gridParameters, out int totalRows)
        {
            if (incidentManagement == null)
            {
                throw new System.ArgumentNullException("incidentManagement");
            }

            // This alias is necessary here to set aliases directly on monitoring rule alert fields while the search criteria is settled on alert view but joined with the alert
            // It allows the alert states aggregation to easily match the model monitoing rule alert
            MonitoringAlertPoco model = null;

            // Monitoring alert view is used instead of monitoring alert cause we need to work on alert states
            MonitoringAlertViewPoco entity = null;

            // Null-typed locals only serve as aliases in the lambda expressions; they are never
            // read as values.
            var monitoringAlertEntity = (MonitoringAlertPoco)null;
            var monitoringRuleEntity = (MonitoringRulePoco)null;

            // Grid field names are resolved against the joined alert alias, so grid sort and
            // filter columns refer to alert properties.
            var projectionBuilder = new ProjectionBuilder(field => QueryUtils.FindProperty(() => monitoringAlertEntity, field));

            //The date of the incident are inclusive 
            ICriterion startDateCriterion = Restrictions.Ge(Projections.Property(() => monitoringAlertEntity.DateAlert),incidentManagement.StartDate);
            // DateTime.MinValue marks an incident that is still open, so only the start bound
            // applies. Otherwise both bounds are inclusive, as Between includes its ends.
            if (incidentManagement.EndDate != DateTime.MinValue)
            {
                startDateCriterion = Restrictions.Between(Projections.Property(() => monitoringAlertEntity.DateAlert), incidentManagement.StartDate, incidentManagement.EndDate);
            }
                                                    
            // The query runs from the alert view, for the user scope and the agent filter on
            // entity.Id, joined to its alerts and their rule. Only alert columns are projected
            // into MonitoringAlertPoco through the aliases on model, so the result is alerts, not
            // view rows. Paging, sorting and totalRows come from gridParameters, with alert Id as
            // the key column.
            return QueryUtils.List<MonitoringAlertViewPoco, MonitoringAlertPoco>(QueryUtils.ApplyUserScope(QueryUtils.CreateCriteria(QueryUtils.CreateCriteria(QueryUtils.CreateQuery<MonitoringAlertViewPoco>(() => entity), () => entity.Alerts, () => monitoringAlertEntity), () => monitoringAlertEntity.MonitoringRule, () => monitoringRuleEntity), () => entity, user).Add(Restrictions.Eq(Projections.Property(() => monitoringRuleEntity.Id), incidentManagement.MonitoringRule.Id)).Add(Restrictions.Eq(Projections.Property(() => entity.Id), incidentManagement.Agent.Id)).Add(startDateCriterion).SetProjection(Projections.ProjectionList().Add(Projections.Property(() => monitoringAlertEntity.Id).WithAlias(() => model.Id)).Add(Projections.Property(() => monitoringAlertEntity.Ack).WithAlias(() => model.Ack)).Add(Projections.Property(() => monitoringAlertEntity.DateAlert).WithAlias(() => model.DateAlert)).Add(Projections.Property(() => monitoringAlertEntity.LocalDateAlert).WithAlias(() => model.LocalDateAlert)).Add(Projections.Property(() => monitoringAlertEntity.MonitoringRule).WithAlias(() => model.MonitoringRule)).Add(Projections.Property(() => monitoringAlertEntity.Agent).WithAlias(() => model.Agent))).SetResultTransformer(Transformers.AliasToBean<MonitoringAlertPoco>()), () => entity, session, out totalRows, gridParameters, projectionBuilder, () => monitoringAlertEntity.Id);
        }

        /// <summary>
        /// Génère une requete permettant de retourner la dernière alerte pour une règle de contrôle en particulier
        /// </summary>
        /// <param name="monitoringRulePoco">la règle de contrôle</param>
        /// <param name="agent"></param>
        /// <returns></returns>
        public virtual MonitoringAlertPoco GetLastAlertForRuleAndAgent(MonitoringRulePoco monitoringRulePoco, AgentPoco agent)
        {
            // Sorting by DateAlert descending and taking one row gives the most recent alert. The
            // result is null when the agent has no alert for the rule.
            return session.QueryOver<MonitoringAlertPoco>().Where(m => m.MonitoringRule == monitoringRulePoco).And(m => m.Agent == agent).OrderBy(m => m.DateAlert).Desc.Take(1).SingleOrDefault();
        }

        /// <summary>
        /// Retourne les alertes non acquittées pour une 
        /// règle de contrôle en particulier, sur un agent en particulier
        /// </summary>
        /// <param name="monitoringRulePoco">la règle de contrôle</param>
        /// <param name="agent"> La sonde</param>
        /// <param name="startDate">Date de début</param>
        /// <param name="endDate">Date de fin</param>
        /// <returns></returns>
        public virtual IList<MonitoringAlertPoco> GetAlertForRuleAndAgentAndDate(MonitoringRulePoco monitoringRulePoco, AgentPoco agent, DateTime startDate, DateTime endDate)
        {
            IList<MonitoringAlertPoco> alerts;

            // A MinValue end date means no upper bound. Otherwise the range is inclusive at both
            // ends, and only unacknowledged alerts are returned.
            if (endDate == DateTime.MinValue)
            {
                alerts = session.QueryOver<MonitoringAlertPoco>()
                .Where(m => m.MonitoringRule == monitoringRulePoco)
                .And(m => m.Agent == agent)
                .AndNot(m => m.Ack)
                .And(m => m.DateAlert >= startDate)
                .List<MonitoringAlertPoco>();
            }
            else
            {
                alerts = session.QueryOver<MonitoringAlertPoco>()
                .Where(m => m.MonitoringRule == monitoringRulePoco)
                .And(m => m.Agent == agent)
                .AndNot(m => m.Ack)
                .And(m => m.DateAlert >= startDate)
                .And(m => m.DateAlert <= endDate)
                .List<MonitoringAlertPoco>();
            }

            return alerts;
        }


        /// <summary>
        /// Retourner le nombre des alertes activer pour une 
        /// règle de contrôle en particulier, sur un agent en particulier
        /// </summary>
        /// <param name="monitoringRulePoco">la règle de contrôle</param>
        /// <param name="agent"> La sonde</param>
        /// <param name="startDate">Date de début</param>
        /// <param name="endDate">Date de fin</param>
        /// <returns></returns>
        public virtual int CountAlertForRuleAndAgentAndDate(MonitoringRulePoco monitoringRulePoco, AgentPoco agent, DateTime startDate, DateTime endDate)
        {
            int countNb = 0;

            // Same open-ended rule as the list query, but this count includes acknowledged alerts
            // too, so it can exceed the number of unacknowledged alerts for the same range.
            if (endDate == DateTime.MinValue)
            {
                countNb = session.QueryOver<MonitoringAlertPoco>()
                .Where(m => m.MonitoringRule == monitoringRulePoco)
                .And(m => m.Agent == agent)
                .And(m => m.DateAlert >= startDate)
                .RowCount();
            }
            else
            {
                countNb = session.QueryOver<MonitoringAlertPoco>()
                .Where(m => m.MonitoringRule == monitoringRulePoco)
                .And(m => m.Agent == agent)
                .And(m => m.DateAlert >= startDate)
                .And(m => m.DateAlert <= endDate)
                .RowCount();
            }

            return countNb;
        }

        /// <summary>
        /// Returns the number of alerts in each specified public incident in a single request.
        /// The count is not scoped by user: access rights are validated earlier on the public incident list.
        /// </summary>
        /// <param name="incidentIds">Public incident ids</param>
        /// <returns>Dictionary of incident id to alert count</returns>
        public virtual IDictionary<int, int> GetPublicAlertCounts(int[] incidentIds)
        {
            const int INLIST_BATCH_SIZE = 500;
            var alertCounts = new Dictionary<int, int>();

            // A null or empty input gives an empty dictionary without querying.
            if (incidentIds == null || incidentIds.Length == 0)
            {
                return alertCounts;
            }

            // Duplicates are removed first so that no id lands in two batches; Dictionary.Add
            // throws on a repeated key, and each batch returns one row per incident.
            var distinctIncidentIds = incidentIds.Distinct().ToArray();
            for (var offset = 0; offset < distinctIncidentIds.Length; offset += INLIST_BATCH_SIZE)
            {
                var batch = distinctIncidentIds.Skip(offset).Take(INLIST_BATCH_SIZE).ToArray();
                // Batching keeps each IN list at 500 ids or fewer; 1,200 distinct ids run as three
                // queries of 500, 500 and 200, and the counts merge into one dictionary.
                var rows = session.CreateQuery(
                    "select incident.Id, count(alert.Id) " +
                    "from IncidentManagementPoco incident, MonitoringAlertPoco alert " +
                    "where incident.Id in (:incidents) " +
                    "and alert.Agent.Id = incident.Agent.Id " +
                    "and alert.MonitoringRule.Id = incident.MonitoringRule.Id " +
                    "and alert.DateAlert is not null " +
                    "and (incident.StartDate is null or alert.DateAlert >= incident.StartDate) " +
                    "and (incident.EndDate is null or year(incident.EndDate) = 1 or alert.DateAlert <= incident.EndDate) " +
                    "group by incident.Id")
                    .SetParameterList("incidents", batch)
                    .List<object[]>();

                // Incidents with no matching alert return no row, so they are absent from the
                // dictionary instead of mapped to 0; callers must treat a missing key as zero.
                foreach (var row in rows)
                {
                    alertCounts.Add(System.Convert.ToInt32(row[0]), System.Convert.ToInt32(row[1]));
                }
            }

            return alertCounts;
        }

        /// <summary>
        /// Delete acknowledged MonitoringRuleAlert entities and their MonitoringRuleAlertResult entities older than a specified date, for a specified monitoring rule
        /// </summary>
        /// <param name="monitoringRuleId"></param>
        /// <param name="minDate"></param>
        public void DeleteAckedAlertsForMonitoringRuleOlderThan(int monitoringRuleId, DateTime minDate, out long alertResultsDeleted, out long alertsDeleted)
        {
            ISQLQuery query;

            try
            {
                /* DELETE ALERTS WITH ALL CHILDS */
                string sqlAlertIds = "SELECT Id from wp_monitoring_rule_alert WHERE MonitoringRule_Id = :monitoringRuleId AND Ack = 1 AND DateAlert < :minDate";
                // Result rows go first because they reference alerts by monitoring_rule_alert_Id;
                // deleting alerts first would leave orphans or fail a foreign key. The subquery
                // repeats the alert filter, so both statements must keep the same WHERE clause.
                string sqlDeleteAlertResults = "DELETE FROM wp_monitoring_rule_alert_result WHERE monitoring_rule_alert_Id IN (" + sqlAlertIds + ");";
                query = session.CreateSQLQuery(sqlDeleteAlertResults);
                query.SetInt32("monitoringRuleId", monitoringRuleId);
                query.SetDateTime("minDate", minDate);
                alertResultsDeleted = query.ExecuteUpdate();

                // Only acknowledged alerts strictly older than minDate are removed; an alert dated
                // exactly minDate is kept.
                string sqlDeleteAlerts = "DELETE FROM wp_monitoring_rule_alert WHERE MonitoringRule_Id = :monitoringRuleId AND Ack = 1 AND DateAlert < :minDate;";
                query = session.CreateSQLQuery(sqlDeleteAlerts);
                query.SetInt32("monitoringRuleId", monitoringRuleId);
                query.SetDateTime("minDate", minDate);
                alertsDeleted = query.ExecuteUpdate();
            }
            catch (Exception ex)
            {
                // On failure both counts report 0 even if the first delete already ran, and the
                // exception is logged, not rethrown, so callers cannot tell "nothing to delete"
                // from an error.
                string msg = string.Format("Error during deleting acked alert for the monitoring rule with id : {0} !", monitoringRuleId);
                logger.Error(msg, ex);
                alertResultsDeleted = 0;
                alertsDeleted = 0;
            }
        }

        public void DeleteAlertsForMonitoringRuleOlderThan(int monitoringRuleId, DateTime minDate, out long alertResultsDeleted, out long alertsDeleted)
        {
            ISQLQuery query;

            try
            {
                /* DELETE ALERTS WITH ALL CHILDS */
                string sqlAlertIds = "SELECT Id from wp_monitoring_rule_alert WHERE MonitoringRule_Id = :monitoringRuleId AND DateAlert < :minDate";
                // Same order as the acknowledged purge: results before their alerts, with the same
                // rule and date filter in both statements. Here the acknowledged state is ignored.
                string sqlDeleteAlertResults = "DELETE FROM wp_monitoring_rule_alert_result WHERE monitoring_rule_alert_Id IN (" + sqlAlertIds + ");";
                query = session.CreateSQLQuery(sqlDeleteAlertResults);
                query.SetInt32("monitoringRuleId", monitoringRuleId);
                query.SetDateTime("minDate", minDate);
                alertResultsDeleted = query.ExecuteUpdate();

                string sqlDeleteAlerts = "DELETE FROM wp_monitoring_rule_alert WHERE MonitoringRule_Id = :monitoringRuleId AND DateAlert < :minDate;";
                query = session.CreateSQLQuery(sqlDeleteAlerts);
                query.SetInt32("monitoringRuleId", monitoringRuleId);
                query.SetDateTime("minDate", minDate);
                alertsDeleted = query.ExecuteUpdate();
            }
            catch (Exception ex)
            {
                // The counts are reset to 0 after a logged failure, whatever may already have been
                // deleted.
                string msg = string.Format("Error during deleting acked alert for the monitoring rule with id : {0} !", monitoringRuleId);
                logger.Error(msg, ex);
                alertResultsDeleted = 0;
                alertsDeleted = 0;
            }
        }
    }
}
