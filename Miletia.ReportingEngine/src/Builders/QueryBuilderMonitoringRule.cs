/*
 * Supplies monitoring-rule columns to reporting queries. It registers Name, Removed and Enabled as
 * properties, maps column names to projections, and returns QueryBuilderMonitoringRuleAssigned
 * when a subquery builder is requested. It adds no joins and has no sub-builders, so when it
 * serves another root type its projections name the alias monitoringRulePoco. The enclosing query
 * must supply that alias, as QueryBuilderIncident's JoinMonitoringRule does. Selecting "*" also
 * switches the shared Transformer to MonitoringRulePoco.
 */
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.ReportingEngine.Builders;

namespace Miletia.ReportingEngine.Builders
{
    public class QueryBuilderMonitoringRule : QueryBuilder<MonitoringRulePoco>
    {
        public QueryBuilderMonitoringRule(ISession session)
            : base(session)
        {
        }

        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
            // Name and Enabled set UseContains while Removed does not. AlertLevel and Type can be
            // projected through GetProperty but are not registered here.
            devicesListProperties.Add(() => rootPoco.Name, new Property(typeof(string), false, "QueryMonitoringRule_Name"){UseContains = true});
            devicesListProperties.Add(() => rootPoco.Removed, new Property(typeof(bool), false, "QueryMonitoringRule_Removed"));
            devicesListProperties.Add(() => rootPoco.Enabled, new Property(typeof(bool), false, "QueryMonitoringRule_Enabled"){UseContains = true});
        }

        /// <summary>
        /// Returns null for any name without a case. The name "Type" maps onto the TypeAlert
        /// property.
        /// </summary>
        protected override IProjection GetProperty<T>(string projection)
        {
            IProjection result = null;
            switch (projection)
            {
                case "*":
                    result = GetMonitoringRuleDataProjection<T>();
                    break;
                case "Name":
                    result = GetNameProjection<T>();
                    break;
                case "Enabled":
                    result = GetEnabledProjection<T>();
                    break;
                case "Removed":
                    result = GetRemovedProjection<T>();
                    break;
                case "AlertLevel":
                    result = GetAlertLevelProjection<T>();
                    break;
                case "Type":
                    result = GetTypeProjection<T>();
                    break;
            }

            return result;
        }

        /// <summary>
        /// Exposes TypeAlert under the name Type for the Transformer. Removed is not in this list.
        /// </summary>
        private IProjection GetMonitoringRuleDataProjection<T>()
        {
            MonitoringRulePoco monitoringRulePoco = null;

            Transformer = new Transformer<MonitoringRulePoco>();
            return Projections.ProjectionList()
                    .Add(Projections.Property(() => monitoringRulePoco.Id), "Id")
                    .Add(Projections.Property(() => monitoringRulePoco.Name), "Name")
                    .Add(Projections.Property(() => monitoringRulePoco.DateStart), "DateStart")
                    .Add(Projections.Property(() => monitoringRulePoco.Enabled), "Enabled")
                    .Add(Projections.Property(() => monitoringRulePoco.AlertLevel), "AlertLevel")
                    .Add(Projections.Property(() => monitoringRulePoco.TypeAlert), "Type");
        }

        /// <summary>
        /// The root case names rootPoco and the joined case names monitoringRulePoco, because
        /// QueryOver takes the alias from the variable in the lambda. The parameter x is unused.
        /// The getters below repeat this.
        /// </summary>
        private IProjection GetRemovedProjection<T>()
        {
            MonitoringRulePoco monitoringRulePoco = null;
            if (typeof(T) == typeof(MonitoringRulePoco))
            {
                return Projections.Property<T>(x => rootPoco.Removed);
            }
            else
            {
                return Projections.Property<T>(x => monitoringRulePoco.Removed);
            }
        }

        private IProjection GetNameProjection<T>()
        {
            MonitoringRulePoco monitoringRulePoco = null;
            if (typeof(T) == typeof(MonitoringRulePoco))
            {
                return Projections.Property<T>(x => rootPoco.Name);
            }
            else
            {
                return Projections.Property<T>(x => monitoringRulePoco.Name);
            }
        }

        private IProjection GetAlertLevelProjection<T>()
        {
            MonitoringRulePoco monitoringRulePoco = null;
            if (typeof(T) == typeof(MonitoringRulePoco))
            {
                return Projections.Property<T>(x => rootPoco.AlertLevel);
            }
            else
            {
                return Projections.Property<T>(x => monitoringRulePoco.AlertLevel);
            }
        }

        private IProjection GetTypeProjection<T>()
        {
            MonitoringRulePoco monitoringRulePoco = null;
            if (typeof(T) == typeof(MonitoringRulePoco))
            {
                return Projections.Property<T>(x => rootPoco.TypeAlert);
            }
            else
            {
                return Projections.Property<T>(x => monitoringRulePoco.TypeAlert);
            }
        }

        private IProjection GetEnabledProjection<T>()
        {
            MonitoringRulePoco monitoringRulePoco = null;
            if (typeof(T) == typeof(MonitoringRulePoco))
            {
                return Projections.Property<T>(x => rootPoco.Enabled);
            }
            else
            {
                return Projections.Property<T>(x => monitoringRulePoco.Enabled);
            }
        }

        /// <summary>
        /// Creates a new builder on each call, sharing this builder's Session.
        /// </summary>
        protected internal override QueryBuilder GetSubQueryBuilder()
        {
            return new QueryBuilderMonitoringRuleAssigned(Session);
        }

        /// <summary>
        /// Requests for any alias add no join here.
        /// </summary>
        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
