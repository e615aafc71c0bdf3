/*
 * Builds one boolean report column for each conformity template the current user can see, reading
 * the compliance result stored for an agent and that template. InitializeProperties loads the
 * templates from the shared static cache. For each one it registers a Property named
 * "ConformityTemplate" plus the template id and builds a matching projection. GetProperty later
 * looks that projection up by the same name. There are no sub-builders and no joins.
 */
namespace Miletia.ReportingEngine.Builders
{
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using global::Miletia.Common.Manager.Conformity;
    using global::Miletia.Common.Manager.UserDataCache;
    using global::Miletia.Dao.Dialect;
    using global::Miletia.Manager.Common.Domain;
    using global::Miletia.Manager.Common.Domain.Common;
    using global::Miletia.Manager.Common.Domain.Config;
    using global::Miletia.Manager.Common.Domain.Conformity;
    using global::Miletia.ReportingEngine.Query;
    using NHibernate;
    using NHibernate.Criterion;
    using NHibernate.SqlCommand;

    public class QueryBuilderConformity : QueryBuilder<ConformityTemplatePoco>
    {
        /// <summary>
        /// Uses the same names as the registered properties; Dictionary.Add throws if a template id
        /// appears twice.
        /// </summary>
        private Dictionary<string, IProjection> ExtendedProjections = new Dictionary<string, IProjection>();
        /// <summary>
        /// {0} takes the agent id placeholder and {1} the template id.
        /// </summary>
        private const string ConformityValue = @"SELECT Compliant FROM wp_conformity_template_results results WHERE AgentId = {0} AND TemplateId = {1}";

        /// <summary>
        /// Static, so every instance of this builder shares one cache.
        /// </summary>
        public static ConformityColumnsCache ConformityColumns = new ConformityColumnsCache();

        public QueryBuilderConformity(ISession session, int userId) : base(session, null, userId)
        {
        }

        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
            // A user id of zero or below registers no conformity columns at all.
            if (currentUserId > 0)
            {
                foreach (ConformityColumnData conformity in ConformityColumns.GetData(currentUserId, true))
                {
                    string conformityName = @"ConformityTemplate" + conformity.Id;
                    var property = new Property(typeof(ConformityColumnData), true, conformityName);
                    property.LocalizationKey = conformity.Name;
                    property.CanBeIntervalFilter = true;
                    // The lambda body is a method call, so the base class runs it to get the name,
                    // e.g. template 7 gives "ConformityTemplate7". conformityName is declared
                    // inside the loop, so each lambda keeps its own value.
                    devicesListProperties.Add(() => conformityName.ToString(), property);
                    // Always built with AgentPoco, so the projection reads the id through
                    // rootPoco.
                    ExtendedProjections.Add(conformityName.ToString(), GetConformityProjection<AgentPoco>(conformityName.ToString(), conformity.Id));
                }
            }
        }

        protected override IProjection GetProperty<T>(string projection)
        {
            // Names without a registered template return null.
            return ExtendedProjections.ContainsKey(projection) ? ExtendedProjections[projection] : null;
        }

        private IProjection GetConformityProjection<T>(string conformityName, int conformityId)
        {
            AgentPoco agent = null;
            IProjection[] arguments;

            // With AgentPoco the id comes from rootPoco; any other type reads it through the agent
            // alias.
            if (typeof(T) == typeof(AgentPoco))
            {
                arguments = new IProjection[1]
                {
                    Projections.Property(() => rootPoco.Id)
                };
            }
            else
            {
                arguments = new IProjection[1]
                {
                    Projections.Property(() => agent.Id)
                };
            }

            // On MySQL the SELECT is inlined as a scalar subquery, as the agent builder's columns
            // are, with the template id as a second parameter.
            if (DialectExtensions.IsMySqlDialect)
            {
                // ?1 binds to the agent id projection and ?2 to the constant template id.
                return CreateSqlFunction<bool?>($"({string.Format(ConformityValue, "?1", "?2")})", arguments[0], Projections.Constant(conformityId));
            }

            // Here the template id is written into the SQL text, e.g. "TemplateId = 7", and only
            // the agent id stays a parameter; the returned name is then called with that id.
            string projectionName = CreateSqlFunction<bool?>(conformityName, string.Format(ConformityValue, "@AgentId", conformityId), "@AgentId varchar(max)");

            return CreateSqlFunction<bool?>(projectionName, arguments);
        }

        protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
        {
        }
    }
}
