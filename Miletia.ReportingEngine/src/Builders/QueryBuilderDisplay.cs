/*
 * Exposes a single display column, Resolution, built as width and height joined by "x", so 1920
 * and 1080 give "1920x1080". The registered name comes from a constant lambda, and GetProperty
 * returns the concatenation only for that name. There are no sub-builders or joins.
 */
using System.Linq.Expressions;
namespace Miletia.ReportingEngine.Builders
{
    using global::Miletia.Manager.Common.Domain.Config;
    using NHibernate;
    using NHibernate.Criterion;

    public class QueryBuilderDisplay : QueryBuilder<DisplayPoco>
    {
        public QueryBuilderDisplay(ISession session) : base(session, null, 0)
        {
        }

        protected override void InitializeSubBuilders()
        {
        }

        protected override void InitializeProperties()
        {
            devicesListProperties.Add(() => "Resolution", new Property(typeof(string), true, "QueryDisplay_Resolution"));
        }

        protected override IProjection GetProperty<Tdisplay>(string property)
        {
            IProjection projection = null;

            // Any other name yields null.
            if (property == "Resolution")
                projection = GetResolutionProjection<Tdisplay>();

            return projection;
        }

        private IProjection GetResolutionProjection<T>()
        {
            DisplayPoco display = null;

            // When the query is rooted at DisplayPoco the columns come from rootPoco; otherwise
            // they are read through the display alias.
            if (typeof(T) == typeof(DisplayPoco))
                return Projections.SqlFunction("concat", NHibernateUtil.String,
                    Projections.Cast(NHibernateUtil.String, Projections.Property<T>(x => rootPoco.Width)),
                    Projections.Cast(NHibernateUtil.String, Projections.Constant("x")),
                    Projections.Cast(NHibernateUtil.String, Projections.Property<T>(x => rootPoco.Height)));

            // Each part is cast to string before concat, so the numeric width and height join as
            // text.
            return Projections.SqlFunction("concat", NHibernateUtil.String,
                Projections.Cast(NHibernateUtil.String, Projections.Property<T>(x => display.Width)),
                Projections.Cast(NHibernateUtil.String, Projections.Constant("x")),
                Projections.Cast(NHibernateUtil.String, Projections.Property<T>(x => display.Height)));
        }

        protected override void AddJoinAlias<Tdisplay>(IQueryOver<Tdisplay, Tdisplay> query, string alias, bool forceJoin)
        {
        }
    }
}
