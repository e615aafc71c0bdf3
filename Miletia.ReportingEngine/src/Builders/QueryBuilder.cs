/*
 * Abstract base for report query builders. Subclasses register each reportable member in
 * devicesListProperties, keyed by a lambda. They supply projections, filters and joins through the
 * abstract methods, and may nest other builders in SubBuilders under a member name. The Properties
 * getter rebuilds a name-to-Property map on every read and attaches each sub-builder's own map
 * recursively. JoinAlias records which aliases each query already has, so the subclass join for a
 * given alias is added at most once per query.
 */
namespace Miletia.ReportingEngine.Builders
{
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using Expression = System.Linq.Expressions.Expression;
    using global::Miletia.Manager.Common.Domain.Common;
    using global::Miletia.ReportingEngine.Query;
    using global::Miletia.ReportingEngine.Query.Filters;
    using NHibernate;
    using NHibernate.Criterion;
    using NHibernate.Transform;

    public abstract class QueryBuilder
    {
        public TimeSpan ExecutionTime;
        public bool IsCollection;

        public static DateTime SqlDateTimeMin
        {
            // The lowest value SQL Server's datetime type accepts; a new instance is built on each
            // read.
            get { return new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc); }
        }

        protected readonly IDictionary<string, QueryBuilder> SubBuilders;
        /// <summary>
        /// Keyed by query instance, so the same alias can be joined once in each of several
        /// queries.
        /// </summary>
        private IDictionary<IQueryOver, IList<string>> Aliases;

        protected IDictionary<Expression<Func<object>>, Property> devicesListProperties;
        protected internal IResultTransformer Transformer;

        protected IList<QueryProperty> QueryProperties { get; set; }

        protected int currentUserId { get; set; }

        public IDictionary<string, Property> Properties
        {
            // Recomputed on every access, and it rewrites fields on the shared Property objects as
            // a side effect.
            get { return GetProperties(); }
        }

        private IDictionary<string, Property> GetProperties()
        {
            IDictionary<string, Property> properties = new Dictionary<string, Property>();

            foreach (var property in devicesListProperties.Keys)
            {
                string propertyName = GetPropertyName(property.Body, property);

                // A sub-builder is linked only when its key equals the resolved member name, e.g.
                // rootPoco.Agent resolves to "Agent" and finds the "Agent" sub-builder.
                var subBuilderProperties = SubBuilders.TryGetValue(propertyName, out QueryBuilder subBuilder) ? subBuilder.Properties : null;
                // An empty or missing sub-map is stored as null, overwriting any earlier value.
                devicesListProperties[property].Properties = subBuilderProperties != null && subBuilderProperties.Count > 0 ? subBuilderProperties : null;

                var prop = devicesListProperties[property];
                // Takes this builder's IsCollection flag, but counters are never marked.
                prop.InsideCollection = !prop.IsCounter && IsCollection;

                // Two lambdas resolving to the same name, e.g. a constant "Tag1" and
                // rootPoco.Tag1, make the whole read fail.
                if (properties.ContainsKey(propertyName))
                {
                    throw new ReportingException("Property {0} already exists in the list", propertyName);
                }

                properties.Add(propertyName, prop);
            }

            return properties;
        }

        /// <summary>
        /// A member access gives the member name. A conversion (boxing a value type to object) is
        /// unwrapped. A constant gives its text, so () =&gt; "Resolution" yields "Resolution". A
        /// method call is resolved by compiling and running the whole lambda, which needs the
        /// lambda argument; without it the result is null. Any other expression kind gives an empty
        /// string.
        /// </summary>
        private string GetPropertyName(Expression expression, Expression<Func<object>> property = null)
        {
            string name = string.Empty;

            if (expression is MemberExpression)
                name = (expression as MemberExpression).Member.Name;
            else if (expression is UnaryExpression)
                name = GetPropertyName((expression as UnaryExpression).Operand, property);
            else if (expression is ConstantExpression)
                name = (expression as ConstantExpression).Value.ToString();
            else if (expression is MethodCallExpression)
                name = property?.Compile().Invoke().ToString();

            return name;
        }


        /// <summary>
        /// Only the containers are created here; subclasses fill them with members and
        /// sub-builders.
        /// </summary>
        protected QueryBuilder()
        {
            SubBuilders = new Dictionary<string, QueryBuilder>();
            Aliases = new Dictionary<IQueryOver, IList<string>>();
            QueryProperties = new List<QueryProperty>();
            devicesListProperties = new Dictionary<Expression<Func<object>>, Property>();
        }

        protected internal abstract Property EvaluateProperty(string property);

        protected internal abstract ICriterion EvaluateFilter(string property, object value);

        protected internal abstract IProjection BuildProperty<T>(IQueryOver<T, T> query, string property, bool needJoin = true, bool forceJoin = false) where T : Entity;

        protected abstract IProjection GetProperty<T>(string property) where T : Entity;

        protected internal abstract IList<T> CreateSubquery<T>(QueryValueFilter filter);

        protected abstract void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin) where T : Entity;

        protected void JoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin) where T : Entity
        {
            IList<string> aliases = null;
            // The first alias request for a query creates its list.
            if (!Aliases.ContainsKey(query))
            {
                aliases = new List<string>();
                Aliases.Add(query, aliases);
            }
            else
            {
                aliases = Aliases[query];
            }

            // Later requests for an alias already joined do nothing, so a forceJoin passed on them
            // is ignored.
            if(!aliases.Contains(alias))
            {
                aliases.Add(alias);
                AddJoinAlias(query, alias, forceJoin);
            }
        }
    }
}
