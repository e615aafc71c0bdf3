/*
 * Keeps a lazily created registry of named projection factories, keyed by the RequestEntity an
 * entity type maps to, and hands out a newly built projection by name. Get<T> resolves T through
 * EntityUtils and returns null when the entity or name is not registered. The only registration is
 * NumberAlerts for incidents, a correlated subquery that counts monitoring alerts.
 */
using Miletia.Manager.Common.Models.WebService;
using Miletia.Manager.Common.Utils;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.Dao.Repository.WebService
{
    public class CustomProjections
    {
        /// <summary>
        /// Maps entity to name to factory; it stays null until the first AddProjection call.
        /// </summary>
        private IDictionary<RequestEntity, IDictionary<string, Func<IProjection>>> projections;

        private static CustomProjections customProjections { get; set; }

        /// <summary>
        /// Creates the single instance on first use and reruns Initialize on every access;
        /// re-registering does no harm because AddProjection keeps the first factory for a name.
        /// </summary>
        private static CustomProjections Instance
        {
            get
            {
                if (customProjections == null)
                {
                    customProjections = new CustomProjections();
                }
                customProjections.Initialize();

                return customProjections;
            }
        }

        public static IProjection Get<T>(string projection)
        {
            var entity = EntityUtils.GetEntity(typeof(T));
            return Instance.GetProjection(entity, projection);
        }

        private CustomProjections()
        {
        }

        private void Initialize()
        {
            this.RegisterNumberAlerts();
        }

        /// <summary>
        /// The first registration wins, and a later one for an existing name is silently ignored.
        /// </summary>
        protected void AddProjection(RequestEntity entity, string projectionName, Func<IProjection> projectionQuery)
        {
            if (projections == null)
            {
                projections = new Dictionary<RequestEntity, IDictionary<string, Func<IProjection>>>();
            }

            if (!projections.ContainsKey(entity))
            {
                projections.Add(entity, new Dictionary<string, Func<IProjection>>());
            }

            if (!(projections[entity].ContainsKey(projectionName)))
            {
                projections[entity].Add(projectionName, projectionQuery);
            }
        }

        /// <summary>
        /// Invokes the factory on each lookup, so every caller gets a new IProjection; a missing
        /// entity or name returns null.
        /// </summary>
        protected IProjection GetProjection(RequestEntity entity, string projectionName)
        {
            IProjection projection = null;
            if (projections != null && projections.ContainsKey(entity) && projections[entity] != null && projections[entity].ContainsKey(projectionName))
            {
                projection = projections[entity][projectionName]();
            }
            return projection;
        }

        /// <summary>
        /// Counts alerts on the same rule and agent whose DateAlert falls from the incident's
        /// StartDate to its EndDate, or up to now when EndDate is DateTime.MinValue. For example,
        /// an open incident started at 10:00 and queried at 12:00 counts alerts from 10:00 to
        /// 12:00. The null local only names the outer alias, so the outer query must be aliased
        /// incidentManagementAlias for the correlation to bind.
        /// </summary>
        private IProjection CountNumberAlerts()
        {
            var incidentManagementAlias = (IncidentManagementPoco)null;
            return Projections.SubQuery<MonitoringAlertPoco>(
                    QueryOver.Of<MonitoringAlertPoco>().Where(x => x.DateAlert >= incidentManagementAlias.StartDate)
                    .And(x => x.DateAlert <= incidentManagementAlias.EndDate || 
                    incidentManagementAlias.EndDate == DateTime.MinValue && x.DateAlert <= DateTime.Now).And(x => x.MonitoringRule == incidentManagementAlias.MonitoringRule)
                    .And(x => x.Agent == incidentManagementAlias.Agent).ToRowCountQuery());
        }

        private void RegisterNumberAlerts()
        {
            AddProjection(RequestEntity.Incident, "NumberAlerts", this.CountNumberAlerts);
        }
    }
}
