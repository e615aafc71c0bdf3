/*
 * Builds NHibernate QueryOver pieces for reports over incident records: it registers the
 * selectable incident columns, turns a requested column name into a projection, adds a group
 * filter, and joins agents and monitoring rules on request. Each projection and join checks
 * whether T is the incident type itself. If it is, the code references the builder's rootPoco
 * alias; otherwise it references a local alias named incident, which the enclosing query must
 * already hold. The alert count is a subquery correlated with each incident row. Requesting "*"
 * also replaces the shared Transformer.
 */
using System;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.ReportingEngine.Builders;

namespace Miletia.ReportingEngine.Builders
{
    public class QueryBuilderIncident : QueryBuilder<IncidentManagementPoco>
    {
        public QueryBuilderIncident(ISession session)
            : base(session)
        {
        }

        public QueryBuilderIncident(ISession session, Query.ReportingQuery query)
            : base(session, query)
        {
        }

        /// <summary>
        /// The keys Agent and MonitoringRule are the same strings AddJoinAlias switches on, so
        /// renaming one side breaks the join the other expects.
        /// </summary>
        protected override void InitializeSubBuilders()
        {
            SubBuilders.Add("Agent", new QueryBuilderAgent(Session){IsCollection = true});
            SubBuilders.Add("MonitoringRule", new QueryBuilderMonitoringRule(Session){IsCollection = true});
        }

        protected override void InitializeProperties()
        {
            devicesListProperties.Add(() => rootPoco.Ack, new Property(typeof(string), true, "QueryIncident_Ack"));
            devicesListProperties.Add(() => rootPoco.Agent, new Property(typeof(bool), false, "QueryIncident_Agent"));
            devicesListProperties.Add(() => rootPoco.EndDate, new Property(typeof(DateTime), true, "QueryIncident_EndDate"));
            devicesListProperties.Add(() => rootPoco.MonitoringRule, new Property(typeof(bool), true, "QueryIncident_MonitoringRule"));
            devicesListProperties.Add(() => rootPoco.NumberAlerts, new Property(typeof(int), true, "QueryIncident_NumberAlerts"));
            devicesListProperties.Add(() => rootPoco.StartDate, new Property(typeof(DateTime), true, "QueryIncident_StartDate"));
            devicesListProperties.Add(() => rootPoco.Status, new Property(typeof(bool), true, "QueryIncident_Status"));
        }

        /// <summary>
        /// Keeps rows whose group alias id is in groupsId. When hasUnassigned is set it also keeps
        /// rows whose joined agent has no group; for example {3, 5} with hasUnassigned true keeps
        /// groups 3 and 5 plus groupless agents. The criterion resolves only in a query with
        /// aliases named group and agent, the latter being what JoinAgent creates. T is not used.
        /// </summary>
        public override void AddGroupsFilter<T>(int[] groupsId, bool hasUnassigned)
        {
            GroupManual group = null;
            AgentPoco agent = null;
            ICriterion criteria = Restrictions.On(() => group.Id).IsIn(groupsId);

            if (hasUnassigned)
            {
                criteria = Restrictions.Or(criteria, Restrictions.IsNull(Projections.Property(() => agent.Group)));
            }

            this.AddFilter(criteria);
        }

        /// <summary>
        /// Agent and MonitoringRule are registered as properties but have no case here, so they
        /// return null, as does any unknown name.
        /// </summary>
        protected override IProjection GetProperty<T>(string projection)
        {
            IProjection result = null;
            switch (projection)
            {
                case "*":
                    result = GetIncidentDataProjection<T>();
                    break;

                case "Ack":
                    result = GetAckProjection<T>();
                    break;

                case "EndDate":
                    result = GetEndDateProjection<T>();
                    break;

                case "NumberAlerts":
                    result = GetNumberAlertsProjection<T>();
                    break;

                case "StartDate":
                    result = GetStartDateProjection<T>();
                    break;

                case "Status":
                    result = GetStatusProjection<T>();
                    break;
            }

            return result;
        }

        /// <summary>
        /// Aliases every column with its IncidentManagementPoco property name so the Transformer
        /// set here can rebuild rows into that type.
        /// </summary>
        private IProjection GetIncidentDataProjection<T>()
        {
            IncidentManagementPoco incident = null;

            Transformer = new Transformer<IncidentManagementPoco>();
            return Projections.ProjectionList()
                    .Add(Projections.Property(() => incident.Id), "Id")
                    .Add(Projections.Property(() => incident.StartDate), "StartDate")
                    .Add(Projections.Property(() => incident.Ack), "Ack")
                    .Add(Projections.Property(() => incident.Agent), "Agent")
                    .Add(Projections.Property(() => incident.EndDate), "EndDate")
                    .Add(Projections.Property(() => incident.MonitoringRule), "MonitoringRule")
                    .Add(Projections.Property(() => incident.NumberAlerts), "NumberAlerts")
                    .Add(Projections.Property(() => incident.Status), "Status");
        }

        /// <summary>
        /// QueryOver takes the alias from the variable named in the lambda, so the root case
        /// resolves to rootPoco.Ack and the joined case to incident.Ack. The parameter x is not
        /// used. The other single-column getters below follow this pattern.
        /// </summary>
        private IProjection GetAckProjection<T>()
        {
            IncidentManagementPoco incident = null;
            if (typeof(T) == typeof(IncidentManagementPoco))
            {
                return Projections.Property<T>(x => rootPoco.Ack);
            }
            else
            {
                return Projections.Property<T>(x => incident.Ack);
            }
        }

        private IProjection GetEndDateProjection<T>()
        {
            IncidentManagementPoco incident = null;
            if (typeof(T) == typeof(IncidentManagementPoco))
            {
                return Projections.Property<T>(x => rootPoco.EndDate);
            }
            else
            {
                return Projections.Property<T>(x => incident.EndDate);
            }
        }

        /// <summary>
        /// Counts MonitoringAlertPoco rows that share the incident's agent and rule and whose
        /// DateAlert lies between StartDate and EndDate. When EndDate equals DateTime.MinValue, the
        /// upper bound becomes the current time; an incident starting at 10:00 with that EndDate,
        /// queried at 12:00, counts alerts from 10:00 to 12:00.
        /// </summary>
        private IProjection GetNumberAlertsProjection<T>()
        {
            IncidentManagementPoco incident = null;

            QueryOver<MonitoringAlertPoco, MonitoringAlertPoco> numberAlertsQuery = QueryOver
                                                                                        .Of<MonitoringAlertPoco>()
                                                                                        .Select(Projections.Count(Projections.Property<MonitoringAlertPoco>(x => x.Id)));

            // Where and And add their conditions to numberAlertsQuery in place. Naming the outer
            // alias ties the count to each incident row.
            if (typeof(T) == typeof(IncidentManagementPoco))
            {
                // DateTime.Now is read when the lambda is turned into criteria, so the bound is
                // the build time on this machine.
                numberAlertsQuery
                    .Where(x => x.DateAlert >= rootPoco.StartDate)
                    .And(x => x.DateAlert <= rootPoco.EndDate || (rootPoco.EndDate == DateTime.MinValue && x.DateAlert <= DateTime.Now))
                    .And(x => x.MonitoringRule == rootPoco.MonitoringRule)
                    .And(x => x.Agent == rootPoco.Agent)
                    .ToRowCountQuery();
            }
            else
            {
                numberAlertsQuery
                    .Where(x => x.DateAlert >= incident.StartDate)
                    .And(x => x.DateAlert <= incident.EndDate || (incident.EndDate == DateTime.MinValue && x.DateAlert <= DateTime.Now))
                    .And(x => x.MonitoringRule == incident.MonitoringRule)
                    .And(x => x.Agent == incident.Agent)
                    .ToRowCountQuery();
            }
            return Projections.SubQuery<MonitoringAlertPoco>(numberAlertsQuery);
        }

        private IProjection GetStartDateProjection<T>()
        {
            IncidentManagementPoco incident = null;
            if (typeof(T) == typeof(IncidentManagementPoco))
            {
                return Projections.Property<T>(x => rootPoco.StartDate);
            }
            else
            {
                return Projections.Property<T>(x => incident.StartDate);
            }
        }

        private IProjection GetStatusProjection<T>()
        {
            IncidentManagementPoco incident = null;
            if (typeof(T) == typeof(IncidentManagementPoco))
            {
                return Projections.Property<T>(x => rootPoco.Status);
            }
            else
            {
                return Projections.Property<T>(x => incident.Status);
            }
        }

        /// <summary>
        /// Only the two known aliases produce a join; any other alias and the forceJoin flag have
        /// no effect.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
            switch (alias)
            {
                case "Agent":
                    JoinAgent<T>(query);
                    break;

                case "MonitoringRule":
                    JoinMonitoringRule<T>(query);
                    break;
            }
        }

        /// <summary>
        /// An inner join, so incidents without an agent drop out once Agent is joined. The alias
        /// agent is the one AddGroupsFilter relies on.
        /// </summary>
        private void JoinAgent<T>(IQueryOver<T, T> query) where T : Manager.Common.Domain.Common.Entity
        {
            IncidentManagementPoco incident = null;
            AgentPoco agent = null;

            if (typeof(T) == typeof(IncidentManagementPoco))
            {
                query.JoinAlias(() => rootPoco.Agent, () => agent, JoinType.InnerJoin);
            }
            else
            {
                query.JoinAlias(() => incident.Agent, () => agent, JoinType.InnerJoin);
            }
        }

        /// <summary>
        /// Uses the alias monitoringRulePoco, the name QueryBuilderMonitoringRule's non-root
        /// projections expect. Being an inner join, it drops incidents that have no rule.
        /// </summary>
        private void JoinMonitoringRule<T>(IQueryOver<T, T> query) where T : Manager.Common.Domain.Common.Entity
        {
            IncidentManagementPoco incident = null;
            MonitoringRulePoco monitoringRulePoco = null;

            if (typeof(T) == typeof(IncidentManagementPoco))
            {
                query.JoinAlias(() => rootPoco.MonitoringRule, () => monitoringRulePoco, JoinType.InnerJoin);
            }
            else
            {
                query.JoinAlias(() => incident.MonitoringRule, () => monitoringRulePoco, JoinType.InnerJoin);
            }
        }
    }
}
