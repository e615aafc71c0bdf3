/*
 * Exposes an agent's ten tag columns, Tag1 to Tag5 and TagAuto1 to TagAuto5, as string report
 * properties, each with its own localization key. The names come from the member expressions, so
 * Properties lists them under the member names. No custom projection, sub-builder or join is
 * defined: GetProperty returns null for every name and AddJoinAlias does nothing.
 */
using System.Linq.Expressions;
namespace Miletia.ReportingEngine.Builders
{
    using global::Miletia.Manager.Common.Domain.Config;
    using NHibernate;
    using NHibernate.Criterion;

    public class QueryBuilderTag : QueryBuilder<AgentPoco>
    {
        public QueryBuilderTag(ISession session) : base(session, null, 0)
        {
        }

        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
            // Typed as string, so none of these can be a date or interval filter.
            devicesListProperties.Add(() => rootPoco.Tag1, new Property(typeof(string), true, "QueryAgent_Tag1"));
            devicesListProperties.Add(() => rootPoco.Tag2, new Property(typeof(string), true, "QueryAgent_Tag2"));
            devicesListProperties.Add(() => rootPoco.Tag3, new Property(typeof(string), true, "QueryAgent_Tag3"));
            devicesListProperties.Add(() => rootPoco.Tag4, new Property(typeof(string), true, "QueryAgent_Tag4"));
            devicesListProperties.Add(() => rootPoco.Tag5, new Property(typeof(string), true, "QueryAgent_Tag5"));
            devicesListProperties.Add(() => rootPoco.TagAuto1, new Property(typeof(string), true, "QueryAgent_TagAuto1"));
            devicesListProperties.Add(() => rootPoco.TagAuto2, new Property(typeof(string), true, "QueryAgent_TagAuto2"));
            devicesListProperties.Add(() => rootPoco.TagAuto3, new Property(typeof(string), true, "QueryAgent_TagAuto3"));
            devicesListProperties.Add(() => rootPoco.TagAuto4, new Property(typeof(string), true, "QueryAgent_TagAuto4"));
            devicesListProperties.Add(() => rootPoco.TagAuto5, new Property(typeof(string), true, "QueryAgent_TagAuto5"));
        }

        protected override IProjection GetProperty<Tagent>(string projection)
        {
            return null;
        }

        protected override void AddJoinAlias<Tagent>(IQueryOver<Tagent, Tagent> query, string alias, bool forceJoin)
        {
        }
    }
}
