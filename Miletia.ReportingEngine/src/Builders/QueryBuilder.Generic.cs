/*
 * Turns a reporting query description into an NHibernate QueryOver over an entity type and runs
 * it. The constructor creates the root query and calls the subclass setup hooks, then applies the
 * description's projections, filter tree, orders and paging in that order. Property paths with a
 * dotted prefix go to a sub-builder named by that prefix, and alias names are mapped back to real
 * properties through the recorded query properties. Filters become criteria by recursive dispatch
 * on the filter type; collection filters run their id lookup at once and inline the ids. On SQL
 * Server, some filters need scalar functions, which are created or replaced in the database inside
 * a session transaction before they are called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Reflection;
using System.Text.RegularExpressions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using NHibernate.Dialect.Function;
using NHibernate.Transform;
using NHibernate.Type;
using NHibernate.Util;

using Miletia.Common.Logging;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Dao.Dialect;
using Miletia.Dao.Grids;
using Miletia.Dao.Utils;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.ReportingEngine.Query;
using Miletia.ReportingEngine.Query.Filters;

namespace Miletia.ReportingEngine.Builders
{
    using QueryUtils = Miletia.Dao.Utils.QueryUtils;

    /// <summary>
    /// Generic builder rooted on entity E. The constructor calls the two abstract hooks before it
    /// applies any query data, so whatever they set up is in place when properties, filters and
    /// orders are resolved.
    /// </summary>
    public abstract class QueryBuilder<E> : QueryBuilder, IQueryBuilder where E : Miletia.Manager.Common.Domain.Common.Entity
    {
        /// <summary>
        /// Row shape for the catalog lookup in GetScalarFunctionByName; the property names match
        /// the SQL column aliases so AliasToBean can fill them.
        /// </summary>
        private class ScalarFunction
        {
            public string Name { get; set; }
            public DateTime CreateDate { get; set; }
            public string ReturnType { get; set; }
            public string Definition { get; set; }
        }

        #region members

        /// <summary>
        /// Projection of the query property flagged IdForCount. When set, GetData runs a separate
        /// count over it to fill TotalResults; if several properties carry the flag, the last one
        /// wins.
        /// </summary>
        private IProjection counterProjection;

        #endregion

        #region functions

        /// <summary>
        /// MySQL text form of a datetime column for LIKE matching; {0} is replaced by the
        /// positional placeholder "?1" in BuildCriterion.
        /// </summary>
        private const string ConvertDateForFilterMySQL = "DATE_FORMAT({0}, \"%Y-%m-%d %H:%i:%s\")";
        private const string ConvertDateForFilterSqlServer = "CAST (YEAR({0}) as varchar(max)) + '-' + CAST (RIGHT('0' + RTRIM(MONTH({0})), 2) as varchar(max)) + '-' + CAST (RIGHT('0' + RTRIM(DAY({0})), 2) as varchar(max)) + ' ' + CAST (RIGHT('0' + RTRIM(DATEPART(HH,{0})), 2) as varchar(max)) + ':' + CAST (RIGHT('0' + RTRIM(DATEPART(MI,{0})), 2) as varchar(max)) + ':' + CAST (RIGHT('0' + RTRIM(DATEPART(S,{0})), 2) as varchar(max))";
        #endregion

        // when overloaded, calls in subclasses should be added at the end
        protected abstract void InitializeSubBuilders();
        protected abstract void InitializeProperties();

        /// <summary>
        /// Without a query the builder only holds the root QueryOver, and callers add projections,
        /// filters and orders through the public methods. The session is stored first because
        /// creating the root query needs it.
        /// </summary>
        protected QueryBuilder(ISession session, ReportingQuery query = null, int userId = default(int))
        {
            Session = session;
            rootPoco = default(E);
            // rootPoco stays null; it serves only as the alias in the lambda expression that
            // QueryOver reads, and is never dereferenced.
            this.query = Session.QueryOver(() => rootPoco);
            currentUserId = userId;

            InitializeSubBuilders();
            InitializeProperties();

            if (query != null)
            {
                // Runs before SetProperties, so whatever it changes in query.Properties is
                // included in the projections.
                query.AddAutomaticallyNeededProperties();
                // When true, GetData throws instead of executing, so a query that needs a device
                // filter cannot run without one.
                LockExecution = query.NeedDeviceFilter;
                SetProperties(query.Properties);
                AddFilter(query.Filter);
                // Orders come after properties because EvaluateProperty maps an order's alias back
                // to its property through the QueryProperties that SetProperties records.
                SetOrders(query.Orders);
                SetSample(query.Sample);
                Transformer = query.Transformer;
            }
        }

        /// <summary>
        /// Row count without paging, set only when a counter projection exists and its count query
        /// succeeds; otherwise it keeps its previous value.
        /// </summary>
        public int TotalResults { get; private set; }

        protected ISession Session;
        protected bool LockExecution;

        protected readonly E rootPoco;
        private IQueryOver<E, E> query;

        /// <summary>
        /// Gives callers direct access to the underlying root query for changes that the builder
        /// methods do not cover.
        /// </summary>
        public void ExecuteInternalMethod(Action<IQueryOver<E, E>> action)
        {
            action(query);
        }

        /// <summary>
        /// Returns this by default; an override redirects CreateSubquery&lt;T&gt; to another
        /// builder that owns the subquery.
        /// </summary>
        protected internal virtual QueryBuilder GetSubQueryBuilder()
        {
            return this;
        }

        /// <summary>
        /// Detached query on the same root alias, used to collect matching ids before they are
        /// inlined into the main query.
        /// </summary>
        protected internal virtual QueryOver<E, E> CreateSubquery()
        {
            return QueryOver.Of(() => rootPoco);
        }

        // Work-around to be able to retrieve parent ids from subqueries
        protected internal override IList<T> CreateSubquery<T>(QueryValueFilter filter)
        {
            IList<T> res = null;
            var subQueryBuilder = GetSubQueryBuilder();
            // When this builder owns the subquery, it filters a detached query with a copy of the
            // filter whose Inverse is cleared, so the negation stays on the outer criterion.
            // Passing inSubquery as true keeps the collection branch from recursing. The result
            // list is executed immediately on the session.
            if (subQueryBuilder == this)
            {
                var build = CreateSubquery();
                var filterCriterion = BuildCriterion(build, new QueryValueFilter(filter) { Inverse = false }, true);
                if (filterCriterion != null)
                {
                    build.Where(filterCriterion);
                }

                res = build.GetExecutableQueryOver(Session).List<T>();
            }
            else
            {
                res = subQueryBuilder.CreateSubquery<T>(filter);
            }
            return res;
        }

        /// <summary>
        /// Resolves a property path or alias to its descriptor. A selected property whose alias
        /// matches maps the name back to its real path, with count, distinct and group entries
        /// excluded. An exact key in Properties wins next. A prefix naming a sub-builder delegates
        /// the rest of the path, e.g. "disk.size" asks sub-builder "disk" for "size". Without a
        /// dot, the prefix is the whole name.
        /// </summary>
        protected internal sealed override Property EvaluateProperty(string property)
        {
            Property res = null;

            var queryProp = QueryProperties.FirstOrDefault(x => x.Alias == property && (!(x is QueryCount) && !(x is QueryDistinct) && !(x is QueryGroup)));

            res = new Property(null, false, string.Empty);

            int indexSeparator = property.IndexOf('.');
            var subbuilderName = indexSeparator > 0 ? property.Substring(0, indexSeparator) : property;
            if (Properties.ContainsKey(property))
            {
                res = Properties[property];
            }
            else if (SubBuilders.ContainsKey(subbuilderName))
            {
                var sub = property.Substring(indexSeparator + 1);
                var subBuilder = SubBuilders[subbuilderName];
                res = subBuilder.EvaluateProperty(sub);
                // Marks the result as coming from a sub-builder that represents a collection,
                // which the filter code later uses to switch to an id-list criterion.
                res.InsideCollection = subBuilder.IsCollection;
            }
            else
            {
                // Unknown path: a join is needed unless the prefix is itself a known property that
                // says it needs none.
                res.NeedJoin = !Properties.ContainsKey(subbuilderName) || (Properties.ContainsKey(subbuilderName) && Properties[subbuilderName].NeedJoin);
            }

            res.Name = queryProp != null ? queryProp.Property : property;

            return res;
        }

        /// <summary>
        /// Hook for property-specific criteria. An own property goes to GetFilter&lt;E&gt;, a
        /// prefixed path to its sub-builder; null tells the caller to build the generic criterion.
        /// </summary>
        protected internal sealed override ICriterion EvaluateFilter(string property, object value)
        {
            ICriterion res = null;

            int indexSeparator = property.IndexOf('.');
            var subbuilderName = indexSeparator > 0 ? property.Substring(0, indexSeparator) : property;
            if (Properties.ContainsKey(property))
            {
                res = GetFilter<E>(property, value);
            }
            else if (SubBuilders.ContainsKey(subbuilderName))
            {
                var sub = property.Substring(indexSeparator + 1);
                res = SubBuilders[subbuilderName].EvaluateFilter(sub, value);
            }

            return res;
        }

        #region properties

        public void SetProperties(params QueryProperty[] properties)
        {
            SetProperties(properties.ToList());
        }

        /// <summary>
        /// A null or empty list leaves the projection unchanged. Each non-null entry is recorded in
        /// QueryProperties, turned into a projection (which can add join aliases to the query),
        /// aliased if it has an alias, and all of them are passed to one Select. Any error is
        /// rethrown as a ReportingException.
        /// </summary>
        public void SetProperties(IList<QueryProperty> properties)
        {
            if (properties != null && properties.Count > 0)
            {
                try
                {
                    // The array is sized by the non-null entries and filled in list order,
                    // skipping null entries.
                    var projections = new IProjection[properties.Count(x => x != null)];
                    var projectionIndex = 0;
                    for (int i = 0; i < properties.Count; i++)
                    {
                        if (properties[i] != null)
                        {
                            var property = properties[i];
                            QueryProperties.Add(property);
                            var projection = BuildProperty(query, property.Property, property.NeedJoin, property.ForceJoin);
                            if (property.Alias != null)
                            {
                                projection = Projections.Alias(projection, property.Alias);
                            }

                            // The count in GetData reuses this aliased projection.
                            if (property.IdForCount)
                            {
                                counterProjection = projection;
                            }

                            projections[projectionIndex++] = projection;
                        }
                    }

                    query.Select(projections);
                }
                catch (Exception ex)
                {
                    throw new ReportingException("Error during build query", ex);
                }
            }
        }

        /// <summary>
        /// No-op here; subclasses override it to filter a property by a collection of values.
        /// </summary>
        public virtual void AddFilter<T, TU>(string property, ICollection<TU> collection) where T : Manager.Common.Domain.Common.Entity
        {
        }

        public void AddFilter(Expression<Func<E, bool>> filter)
        {
            query.Where(filter);
        }

        /// <summary>
        /// Joins the named alias on the root query with forceJoin set.
        /// </summary>
        protected void JoinAlias(string alias)
        {
            JoinAlias(query, alias, true);
        }

        protected void AddFilter<T>(Expression<Func<object>> expression, ICollection<T> collection)
        {
            query.WhereIn(expression, collection);
        }

        protected void AddFilter(ICriterion criterion)
        {
            query.Where(criterion);
        }

        /// <summary>
        /// Passes the builder's own root query to the protected overload, which does nothing unless
        /// a subclass overrides it.
        /// </summary>
        public virtual void AddGroupsFilter<T>(int[] groupsId, bool hasUnassigned) where T : Manager.Common.Domain.Common.Entity
        {
            AddGroupsFilter(query, groupsId, hasUnassigned);
        }

        protected virtual void AddGroupsFilter<T>(IQueryOver<T, T> query, int[] groupsId, bool hasUnassigned) where T : Manager.Common.Domain.Common.Entity
        {
        }

        /// <summary>
        /// A null filter is ignored, and so is a null criterion. Build errors are rethrown as
        /// ReportingException.
        /// </summary>
        public void AddFilter(IQueryFilter filter)
        {
            if (filter != null)
            {
                try
                {
                    var criterion = BuildCriterion(query, filter);
                    if (criterion != null)
                    {
                        query.Where(criterion);
                    }
                }
                catch (Exception ex)
                {
                    throw new ReportingException("Error during build query", ex);
                }
            }
        }

        public void SetOrders(params QueryOrder[] orders)
        {
            SetOrders(orders.ToList());
        }

        /// <summary>
        /// The first list position uses OrderBy and later ones ThenBy. A projection that carries an
        /// alias, such as the self-aliased plain property from BuildProperty, is ordered by that
        /// alias; otherwise the projection itself is ordered.
        /// </summary>
        public void SetOrders(IList<QueryOrder> orders)
        {
            if (orders != null && orders.Count > 0)
            {
                try
                {
                    for (int i = 0; i < orders.Count; i++)
                    {
                        if (orders[i] != null)
                        {
                            var prop = EvaluateProperty(orders[i].Property);
                            // A join is requested unless the property is a counter that does not
                            // need one.
                            var projection = BuildProperty(query, prop.Name, prop.NeedJoin || !prop.IsCounter);
                            if (projection.Aliases != null && projection.Aliases.Length > 0 && projection.Aliases[0] != null)
                            {
                                var alias = projection.Aliases[0];
                                // Stays ascending for any order type other than the two handled
                                // below.
                                SortOrder sensAlias = SortOrder.Ascending;

                                switch (orders[i].OrderType)
                                {
                                    case QueryOrder.Type.Ascending: sensAlias = SortOrder.Ascending; break;
                                    case QueryOrder.Type.Descending: sensAlias = SortOrder.Descending; break;
                                }

                                // The query is reassigned because the alias ordering methods
                                // return the query to continue with.
                                query = (i == 0) ?
                                    query.OrderByAlias(alias, sensAlias) :
                                    query.ThenByAlias(alias, sensAlias);

                                continue;
                            }

                            // The returned order builder needs Asc or Desc before the query is
                            // updated; for any other order type no ordering is added.
                            var orderBuilder = (i == 0) ?
                                query.OrderBy(projection) :
                                query.ThenBy(projection);

                            switch (orders[i].OrderType)
                            {
                                case QueryOrder.Type.Ascending: query = orderBuilder.Asc; break;
                                case QueryOrder.Type.Descending: query = orderBuilder.Desc; break;

                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new ReportingException("Error during build query", ex);
                }
            }
        }

        /// <summary>
        /// Negative Begin or Size skips that part; e.g. Begin 20 and Size 10 return rows 21 to 30,
        /// and Size 0 returns no rows.
        /// </summary>
        public void SetSample(QuerySample sample)
        {
            if (sample != null)
            {
                if (sample.Begin >= 0)
                {
                    query.Skip(sample.Begin);
                }

                if (sample.Size >= 0)
                {
                    query.Take(sample.Size);
                }
            }
        }

        public string SqlQuery
        {
            get { return query.ToSql(); }
        }

        /// <summary>
        /// A null transformer keeps the current one; a non-null one replaces it for this and later
        /// calls.
        /// </summary>
        public IList<T> GetData<T>(IResultTransformer transformer)
        {
            if (transformer != null)
            {
                Transformer = transformer;
            }

            return GetData<T>();
        }

        /// <summary>
        /// Throws when execution is locked. The count runs on a clone with paging reset and orders
        /// cleared, so it counts every matching row and leaves the main query untouched. A failed
        /// count is only logged. ExecutionTime is wall-clock time covering both the count and the
        /// main query, and any database error is rethrown as ReportingException.
        /// </summary>
        public IList<T> GetData<T>()
        {
            IList<T> results = null;

            if (!LockExecution)
            {
                try
                {
                    var timeBegin = DateTime.Now;
                    if (counterProjection != null)
                    {
                        try
                        {
                            TotalResults = query
                                .Clone()
                                .Select(Projections.Count(counterProjection))
                                .Take(int.MaxValue)
                                .Skip(0)
                                .ClearOrders()
                                .FutureValue<int>()
                                .Value;
                        }
                        catch (Exception ex)
                        {
                            Logger.GetLogger(this).Error(ex);
                        }
                    }

                    if (Transformer != null)
                    {
                        query.TransformUsing(Transformer);
                    }

                    results = query.List<T>();

                    ExecutionTime = (DateTime.Now - timeBegin);
                }
                catch (Exception ex)
                {
                    throw new ReportingException("Error during execute query on database", ex);
                }
            }
            else
            {
                throw new ReportingException("A filter on specific device must be added for this query.");
            }

            return results;
        }

        #endregion

        #region projections

        /// <summary>
        /// Wrapped forms are unwrapped by cutting the keyword, the "(" and the last character:
        /// "count(id)" has length 9, Substring(6, 2) gives "id", and "groupby(name)" gives
        /// Substring(8, 4) = "name". The inner property is built with the default needJoin. Plain
        /// paths join their first segment when needJoin is set or the path has two or more dots,
        /// and then try GetProperty&lt;T&gt;.
        /// </summary>
        protected internal sealed override IProjection BuildProperty<T>(IQueryOver<T, T> query, string property, bool needJoin = true, bool forceJoin = false)
        {
            IProjection res = null;

            if (property.StartsWith("groupby"))
            {
                property = property.Substring(8, property.Length - 9);
                res = Projections.GroupProperty(BuildProperty(query, property));
            }
            else if (property.StartsWith("count"))
            {
                property = property.Substring(6, property.Length - 7);
                res = Projections.Count(BuildProperty(query, property));
            }
            else if (property.StartsWith("distinct"))
            {
                property = property.Substring(9, property.Length - 10);
                res = Projections.Distinct(BuildProperty(query, property));
            }
            else
            {
                int indexSeparator = property.IndexOf('.');
                if (needJoin || property.Count(x => x == '.') > 1)
                {
                    JoinAlias(query, indexSeparator > 0 ? property.Substring(0, indexSeparator) : property, forceJoin);
                }

                res = GetProperty<T>(property);

                if (res == null)
                {
                    if (indexSeparator > 0)
                    {
                        var subbuilderName = property.Substring(0, indexSeparator);

                        // A dotted path that GetProperty does not know is passed to the
                        // sub-builder named by its prefix, and that builder's transformer, if any,
                        // becomes this builder's transformer.
                        if (SubBuilders.ContainsKey(subbuilderName))
                        {
                            var sub = property.Substring(indexSeparator + 1);
                            var subBuilder = SubBuilders[subbuilderName];
                            res = subBuilder.BuildProperty(query, sub, needJoin, forceJoin);

                            if (subBuilder.Transformer != null)
                            {
                                Transformer = subBuilder.Transformer;
                            }
                        }
                        else
                        {
                            throw new ReportingException("Cannot create a projection with unknown subquery builder for \"{0}\"", subbuilderName);
                        }
                    }
                    else if (typeof(E) == typeof(T))
                    {
                        // A plain property of the root type is projected by name and aliased with
                        // its own name, which is why SetOrders then sorts it by alias.
                        res = Projections.Alias(Projections.Property(property), property);
                    }
                    else
                    {
                        throw new ReportingException("Cannot create a projection for the property \"{0}\" : property is not a direct child of type \"{1}\"", property, typeof(T).Name);
                    }
                }
            }
            return res;
        }


        #endregion

        #region filters

        /// <summary>
        /// And and Or nodes combine the criteria of both children recursively; any other node type
        /// gives null.
        /// </summary>
        private ICriterion BuildCriterion<T>(IQueryOver<T, T> query, QueryFilterNode filter, bool inSubquery = false) where T : Manager.Common.Domain.Common.Entity
        {
            ICriterion res = null;

            if (filter is QueryFilterAnd)
            {
                res = Restrictions.And(BuildCriterion(query, filter.Left, inSubquery), BuildCriterion(query, filter.Right, inSubquery));
            }
            else if (filter is QueryFilterOr)
            {
                res = Restrictions.Or(BuildCriterion(query, filter.Left, inSubquery), BuildCriterion(query, filter.Right, inSubquery));
            }

            return res;
        }

        /// <summary>
        /// Turns user wildcards into SQL LIKE wildcards: '*' becomes '%' and '?' becomes '_' unless
        /// preceded by a backslash. For example, "ab*c" gives "ab%c" while "a\*b" is left
        /// unchanged. Callers compare the result with the input to choose between equality and
        /// LIKE.
        /// </summary>
        protected string GetLikeValue(string value)
        {
            string res = string.Empty;

            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];

                if (c == '*' || c == '?')
                {
                    if (i == 0 || (i > 0 && value[i - 1] != '\\'))
                    {
                        if (c == '*')
                        {
                            c = '%';
                        }
                        else if (c == '?')
                        {
                            c = '_';
                        }
                    }
                }

                res += c.ToString();
            }

            return res;
        }

        /// <summary>
        /// Converts a relative span into an interval filter whose minimum is now minus the span and
        /// which has no maximum, e.g. OneWeek selects values from seven days ago. An unlisted span
        /// leaves the minimum at the current time.
        /// </summary>
        private ICriterion BuildCriterion<T>(IQueryOver<T, T> query, QueryTimeSpanFilter filter, bool inSubquery = false) where T : Manager.Common.Domain.Common.Entity
        {
            DateTime date = DateTime.Now;

            switch (filter.Time)
            {
                case QueryTimeSpanFilter.TimeSpan.OneDay: date = date.AddDays(-1); break;
                case QueryTimeSpanFilter.TimeSpan.TwoDays: date = date.AddDays(-2); break;
                case QueryTimeSpanFilter.TimeSpan.ThreeDays: date = date.AddDays(-3); break;
                case QueryTimeSpanFilter.TimeSpan.OneWeek: date = date.AddDays(-7); break;
                case QueryTimeSpanFilter.TimeSpan.TwoWeeks: date = date.AddDays(-14); break;
                case QueryTimeSpanFilter.TimeSpan.OneMonth: date = date.AddMonths(-1); break;
                case QueryTimeSpanFilter.TimeSpan.OneYear: date = date.AddYears(-1); break;
            }

            var newFilter = new QueryIntervalFilter()
            {
                Hidden = filter.Hidden,
                Inverse = filter.Inverse,
                NeedJoin = filter.NeedJoin,
                Property = filter.Property,
                MinValue = date
            };

            return BuildCriterion(query, newFilter, inSubquery);
        }

        /// <summary>
        /// A custom criterion from EvaluateFilter wins. Otherwise long properties are read as sizes
        /// with units and become an interval. A collection property filtered by contains on an
        /// agent builder becomes an id list. Anything else is compared directly on its projection.
        /// </summary>
        private ICriterion BuildCriterion<T>(IQueryOver<T, T> query, QueryValueFilter filter, bool inSubquery = false) where T : Manager.Common.Domain.Common.Entity
        {
            ICriterion res = EvaluateFilter(filter.Property, filter.Value);

            if (res == null)
            {
                var prop = EvaluateProperty(filter.Property);

                if (prop.PropertyType == typeof(long).FullName)
                {
                    var interval = GetInterval(filter.Value.ToString());
                    res = BuildCriterion(query, new QueryIntervalFilter()
                    {
                        MaxValue = interval.Item2,
                        Property = filter.Property,
                        MinValue = interval.Item1
                    }, inSubquery);
                }
                else if (prop.IsInsideCollection() && !inSubquery && prop.UseContains && this is QueryBuilderAgent)
                {
                    var indexSeparator = prop.Name.IndexOf('.');
                    // When the resolved name has no dot, the filter's own property name is tried
                    // as the sub-builder name.
                    var subbuilderName = indexSeparator > 0 ? prop.Name.Substring(0, indexSeparator) : filter.Property;

                    IList<int> rows = null;
                    if (SubBuilders.ContainsKey(subbuilderName))
                    {
                        rows = SubBuilders[subbuilderName].CreateSubquery<int>(filter);
                    }
                    else
                    {
                        rows = CreateSubquery<int>(filter);
                    }

                    // Builds x => (object)x.Id at runtime because T is only known as a generic
                    // Entity subtype; the ids fetched above are inlined into an IN criterion.
                    var parameter = Expression.Parameter(typeof(T), "x");
                    res = QueryUtils.In<T, int>(
                        Expression.Lambda<Func<T, object>>(Expression.Convert(Expression.Property(parameter, typeof(Manager.Common.Domain.Common.Entity).GetMethod("get_Id")), typeof(object)), parameter),
                        rows.ToArray());
                }
                else
                {
                    var propName = prop.Name;
                    var propNeedJoin = prop.NeedJoin || !prop.IsCounter;
                    IProjection projection = BuildProperty(query, propName, propNeedJoin);

                    // A null value matches SQL NULL, plus DateTime.MinValue for date columns or
                    // the empty string for text columns.
                    if (filter.Value == null)
                    {
                        res = Restrictions.IsNull(projection);

                        if (prop.PropertyType == typeof(DateTime).FullName)
                        {
                            res = Restrictions.Or(res, Restrictions.Eq(projection, DateTime.MinValue));
                        }
                        else if (prop.PropertyType == typeof(string).FullName)
                        {
                            res = Restrictions.Or(res, Restrictions.Eq(projection, string.Empty));
                        }
                    }
                    else
                    {
                        string value = GetLikeValue(filter.Value.ToString());

                        if (prop.PropertyType == typeof(DateTime).FullName && filter.Value is long)
                        {
                            // A long value on a DateTime column holds DateTime.ToBinary data. The
                            // column is rendered as text and LIKE-matched against the short date
                            // plus '*', selecting the whole day. The date text uses the
                            // year-month-day form of the database text format.
                            var dateTimeVal = DateTime.FromBinary((long)filter.Value);
                            string SqlConvertDateForFilter;
                            if (DialectExtensions.IsMySqlDialect)
                            {
                                // MySQL inlines the format template in parentheses, with ?1 filled
                                // by the cast projection.
                                SqlConvertDateForFilter = "(" + string.Format(ConvertDateForFilterMySQL, "?1") + ")";
                            }
                            else
                            {
                                // SQL Server creates or refreshes the scalar function
                                // ConvertDateForFilter(@date datetime) and gets back its call
                                // template "dbo.ConvertDateForFilter(?1)".
                                SqlConvertDateForFilter = CreateSqlFunction("ConvertDateForFilter", typeof(string), string.Format(ConvertDateForFilterSqlServer, "@date"), "@date datetime");
                            }

                            value = GetLikeValue(dateTimeVal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "*");
                            projection = CreateSqlFunction(SqlConvertDateForFilter, typeof(bool), Projections.Cast(NHibernateUtil.DateTime, projection));
                        }
                        else if (filter.Value is bool && DialectExtensions.IsMySqlDialect)
                        {
                            //boolean have a bug with nhibernate and mysql
                            projection = Projections.Cast(NHibernateUtil.GuessType(typeof(int)), projection);
                        }
                        else if (prop.PropertyType == typeof(DateTime).FullName && filter.Value is DateTime)
                        {
                            // DateTime values on date columns are compared as DateTime2.
                            projection = Projections.Cast(NHibernateUtil.DateTime2, projection);
                        }
                        else
                        {
                            // Other values are compared with the column cast to the type
                            // NHibernate guesses from the value's runtime type.
                            projection = Projections.Cast(NHibernateUtil.GuessType(filter.Value.GetType()), projection);
                        }

                        // Wrapping the column in COALESCE makes NULL compare like an empty string,
                        // so an empty filter value matches rows where the column is NULL.
                        var coalesceProjection = GetCoalesceProjection(projection, filter.Value);
                        // Group filters compare the plain projection without COALESCE.
                        if (filter.GroupFilter)
                        {
                            res = Restrictions.Eq(projection, filter.Value);
                        }
                        else if (filter.Value.ToString().Equals(value))
                        {
                            res = Restrictions.Eq(coalesceProjection, filter.Value);
                        }
                        else
                        {
                            res = Restrictions.Like(coalesceProjection, value, MatchMode.Exact);
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// For WSC_SECURITY_PROVIDER_HEALTH values, NULL is replaced with enum value 1 and typed as
        /// Int32. For any other value it is replaced with an empty string typed as String.
        /// </summary>
        protected IProjection GetCoalesceProjection(IProjection projection, object value)
        {
            IProjection res = null;

            if (value is WSC_SECURITY_PROVIDER_HEALTH)
            {
                res = Projections.SqlFunction("COALESCE", NHibernateUtil.Int32, projection, Projections.Constant((WSC_SECURITY_PROVIDER_HEALTH)1));
            }
            else
            {
                res = Projections.SqlFunction("COALESCE", NHibernateUtil.String, projection, Projections.Constant(string.Empty));
            }

            return res;
        }

        /// <summary>
        /// Parses a size such as "2 ko" into a byte range with a tolerance of 0.01 units on each
        /// side. The unit is matched by prefix against French and English names, and each step past
        /// bytes multiplies by 1024. For "2 ko", i=0 does not match, so min = 1.99*1024 = 2037.76
        /// and max = 2058.24, then "ko" matches and the result is (2037, 2058). "5" with no unit
        /// gives (4, 5). Text with no number gives (0, 0).
        /// </summary>
        private Tuple<long, long> GetInterval(string filterValue)
        {
            Tuple<long, long> ret = new Tuple<long, long>(0, 0);

            string[] suffixes = { "octets", "ko", "mo", "go", "to" };
            string[] enSuffixes = { "bytes", "kb", "mb", "gb", "tb" };
            string value = Regex.Match(filterValue, @"^[0-9]+(\.[0-9]+)?").Value;
            // Everything after the numeric prefix is the unit, e.g. "1.5 Mo" gives value "1.5" and
            // unit "mo". Input without a unit is taken as bytes.
            string suffixe = filterValue.Remove(0, value.Length).Trim().ToLower();
            if (suffixe.Length > 0 || value.Length > 0)
            {
                double valueAsDouble = 0;
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out valueAsDouble))
                {
                    double min = valueAsDouble - 0.01;
                    double max = valueAsDouble + 0.01;
                    for (int i = 0; i < suffixes.Length; i++)
                    {
                        if (suffixes[i].StartsWith(suffixe) || enSuffixes[i].StartsWith(suffixe))
                        {
                            break;
                        }
                        min = min * 1024;
                        max = max * 1024;
                    }

                    ret = new Tuple<long, long>((long)min, (long)max);
                }
            }

            return ret;
        }

        /// <summary>
        /// Normalises the bounds by property type. Size strings use the low end of the minimum and
        /// the high end of the maximum, int strings go through int.Parse, and date strings are
        /// parsed with the invariant culture, with an unparsable minimum dropped. Collection
        /// properties become an id list; other properties get a comparison criterion.
        /// </summary>
        private ICriterion BuildCriterion<T>(IQueryOver<T, T> query, QueryIntervalFilter filter, bool inSubquery = false) where T : Manager.Common.Domain.Common.Entity
        {
            ICriterion res = null;

            var prop = EvaluateProperty(filter.Property);
            var propName = prop.Name;
            var propNeedJoin = prop.NeedJoin || !prop.IsCounter;
            IProjection projection = BuildProperty(query, propName, propNeedJoin);

            object minVal = filter.MinValue;
            object maxVal = filter.MaxValue;

            if (prop.PropertyType == typeof(long).FullName)
            {
                if (minVal != null && minVal is string) { minVal = GetInterval(minVal.ToString()).Item1; }
                if (maxVal != null && maxVal is string) { maxVal = GetInterval(maxVal.ToString()).Item2; }
            }

            if (prop.PropertyType == typeof(int).FullName)
            {
                if (!string.IsNullOrWhiteSpace(minVal as string)) { minVal = int.Parse(minVal as string); }
                if (!string.IsNullOrWhiteSpace(maxVal as string)) { maxVal = int.Parse(maxVal as string); }
            }

            if (prop.PropertyType == typeof(DateTime).FullName)
            {
                if (minVal is string)
                {
                    DateTime val;
                    DateTime.TryParse(minVal as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out val);

                    if (val == DateTime.MinValue)
                    {
                        minVal = null;
                    }
                    else
                    {
                        minVal = val;
                    }
                }

                if (maxVal is string)
                {
                    DateTime val;
                    DateTime.TryParse(maxVal as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out val);

                    // A max date is widened to the last millisecond of its day, so a date-only
                    // bound includes the whole day, e.g. 2020-01-05 becomes 2020-01-05
                    // 23:59:59.999. An unparsable string yields DateTime.MinValue and is treated
                    // as no upper bound.
                    if (val == DateTime.MaxValue || val == DateTime.MinValue)
                    {
                        maxVal = null;
                    }
                    else if (val != DateTime.MaxValue)
                    {
                        maxVal = val.AddDays(1).AddMilliseconds(-1);
                    }
                    else
                    {
                        maxVal = val;
                    }
                }
            }

            if (prop.IsInsideCollection() && !inSubquery)
            {
                // A local alias of the generic type T, separate from the field, lets the id
                // subquery be rooted on whichever entity this filter targets.
                T rootPoco = default(T);
                var matchingIdsQuery = QueryOver.Of(() => rootPoco).Select(Projections.Distinct(Projections.Property(() => rootPoco.Id)));
                var filterCriterion = BuildCriterion(matchingIdsQuery, new QueryIntervalFilter(filter) { Inverse = false }, true);
                if (filterCriterion != null)
                {
                    matchingIdsQuery.Where(filterCriterion);
                }

                var parameter = Expression.Parameter(typeof(T), "x");
                // The distinct ids are fetched now and inlined into an IN criterion on Id.
                res = Restrictions.In(Projections.Property(Expression.Lambda<Func<T, object>>(Expression.Convert(Expression.Property(parameter, typeof(Manager.Common.Domain.Common.Entity).GetMethod("get_Id")), typeof(object)), parameter)), matchingIdsQuery.GetExecutableQueryOver(Session).List<int>().ToArray());
            }
            else
            {
                // DateTime.MinValue as a minimum counts as no minimum. For example, no minimum
                // with maximum 10 gives x <= 10 when MaxValueIncluded is set, or x < 10 otherwise.
                if ((minVal == null || minVal.Equals(DateTime.MinValue)) && maxVal != null)
                {
                    res = filter.MaxValueIncluded ? Restrictions.Le(projection, maxVal) : Restrictions.Lt(projection, maxVal);
                }
                else if (minVal != null && (maxVal == null || maxVal.Equals(DateTime.MaxValue)))
                {
                    res = filter.MinValueIncluded ? Restrictions.Ge(projection, minVal) : Restrictions.Gt(projection, minVal);
                }
                else if (minVal != null && maxVal != null)
                {
                    // With both bounds set, Between is used, which includes both ends whatever the
                    // Included flags say.
                    res = Restrictions.Between(projection, minVal, maxVal);
                }
                else
                {
                    // With neither bound usable there is nothing to filter on, so the filter is
                    // rejected.
                    throw new ReportingException("Error with filter on property \"{0}\"", filter.Property);
                }
            }

            return res;
        }

        /// <summary>
        /// Dispatches a leaf filter to its typed overload; any other leaf type throws.
        /// </summary>
        private ICriterion BuildCriterion<T>(IQueryOver<T, T> query, QueryFilter filter, bool inSubquery = false) where T : Manager.Common.Domain.Common.Entity
        {
            ICriterion res = null;

            if (filter is QueryIntervalFilter)
            {
                res = BuildCriterion(query, filter as QueryIntervalFilter, inSubquery);
            }
            else if (filter is QueryValueFilter)
            {
                res = BuildCriterion(query, filter as QueryValueFilter, inSubquery);
            }
            else if (filter is QueryTimeSpanFilter)
            {
                res = BuildCriterion(query, filter as QueryTimeSpanFilter, inSubquery);
            }
            else
            {
                throw new ReportingException("Cannot create filter with unknown query filter \"{0}\"", filter.Property);
            }

            return res;
        }

        /// <summary>
        /// Entry point for any filter: nodes and leaves go to their overloads, and an Inverse
        /// filter has its result wrapped in Not.
        /// </summary>
        protected ICriterion BuildCriterion<T>(IQueryOver<T, T> query, IQueryFilter filter, bool inSubquery = false) where T : Manager.Common.Domain.Common.Entity
        {
            ICriterion res = null;

            if (filter is QueryFilterNode)
            {
                res = BuildCriterion(query, filter as QueryFilterNode, inSubquery);
            }
            else if (filter is QueryFilter)
            {
                res = BuildCriterion(query, filter as QueryFilter, inSubquery);
            }

            if (filter.Inverse)
            {
                res = Restrictions.Not(res);
            }

            return res;
        }

        #endregion

        #region Functions

        private string GetSqlType<T>()
        {
            return GetSqlType(typeof(T));
        }

        /// <summary>
        /// Maps a CLR type, after unwrapping Nullable, to a SQL Server type name for generated
        /// functions; unlisted types, string included, become varchar(max). For example, Single
        /// maps to float.
        /// </summary>
        private string GetSqlType(Type type)
        {
            if (type.IsNullable())
            {
                type = type.NullableOf();
            }

            if (type == typeof(bool))
            {
                return "bit";
            }

            if (type == typeof(DateTime))
            {
                return "datetime";
            }

            if (type == typeof(Byte))
            {
                return "tinyint";
            }

            if (type == typeof(Int16))
            {
                return "smallint";
            }

            if (type == typeof(Int32))
            {
                return "int";
            }

            if (type == typeof(Int64))
            {
                return "bigint";
            }

            if (type == typeof(Single))
            {
                return "float";
            }

            if (type == typeof(Decimal))
            {
                return "decimal";
            }

            return "varchar(max)";
        }

        /// <summary>
        /// Reads the SQL Server catalog for a scalar function with that name, returning its return
        /// type and definition, or null when none exists.
        /// </summary>
        private ScalarFunction GetScalarFunctionByName(string name)
        {
            return Session
                .CreateSQLQuery("SELECT name AS Name, create_date AS CreateDate, DATA_TYPE AS ReturnType, ROUTINE_DEFINITION AS Definition FROM SYS.OBJECTS INNER JOIN INFORMATION_SCHEMA.ROUTINES ON name = ROUTINE_NAME WHERE type_desc LIKE '%SCALAR_FUNCTION%' and name = :name")
                .SetParameter("name", name)
                .SetResultTransformer(Transformers.AliasToBean<ScalarFunction>())
                .UniqueResult<ScalarFunction>();
        }

        private void CreateFunctionInDatabase(string name, string parameters, string sqlType, string sqlCode)
        {
            var sqlCreateFunction = "CREATE FUNCTION " + name + "(" + parameters + ") RETURNS " + sqlType +
                               " BEGIN DECLARE @result " + sqlType + " SELECT @result = (" + sqlCode +
                               ") RETURN @result END";
            Session.CreateSQLQuery(sqlCreateFunction).ExecuteUpdate();
        }

        /// <summary>
        /// Builds the call template used in SQLFunctionTemplate, e.g. name "F" with length 2 gives
        /// "dbo.F(?1,?2)", with one placeholder per declared parameter.
        /// </summary>
        private string CreateSqlFunction(string name, int length)
        {
            var stringParameter = new string[length];
            for (int i = 0; i < length; i++)
            {
                stringParameter[i] = String.Format("?{0}", i + 1);
            }

            return "dbo." + name + "(" + string.Join(",", stringParameter) + ")";
        }

        protected string CreateSqlFunction<T>(string name, string sqlCode, params string[] parameters)
        {
            string sqlType = GetSqlType<T>();

            return CreateSqlFunction(name, sqlType, sqlCode, parameters);
        }

        protected string CreateSqlFunction(string name, Type returnType, string sqlCode, params string[] parameters)
        {
            string sqlType = GetSqlType(returnType);

            return CreateSqlFunction(name, sqlType, sqlCode, parameters);
        }

        /// <summary>
        /// Makes sure a function with this name, return type and body exists: a missing one is
        /// created, and one whose return type differs or whose definition does not contain the
        /// expression is dropped and recreated. The changes run inside a transaction begun on the
        /// session. The call template is returned in every case.
        /// </summary>
        private string CreateSqlFunction(string name, string sqlType, string sqlCode, params string[] parameters)
        {
            ITransaction transaction = Session.BeginTransaction();

            var scalarFunction = GetScalarFunctionByName(name);
            if (scalarFunction != null)
            {
                if (!SameSqlTypes(sqlType, scalarFunction.ReturnType) || !scalarFunction.Definition.Contains(sqlCode))
                {
                    Logger.GetLogger(this).Warn("Replacing sql function named " + name);
                    var numDropped = Session.CreateSQLQuery("DROP FUNCTION dbo." + name).ExecuteUpdate();
                    Logger.GetLogger(this).Info(string.Format("Dropping function named {0} => {1}", name, numDropped));
                    CreateFunctionInDatabase(name, string.Join(",", parameters), sqlType, sqlCode);
                    transaction.Commit();
                }
            }
            else
            {
                CreateFunctionInDatabase(name, string.Join(",", parameters), sqlType, sqlCode);
                transaction.Commit();
            }

            return CreateSqlFunction(name, parameters.Length);
        }

        /// <summary>
        /// The catalog reports base type names, so "varchar(max)" is treated as equal to "varchar"
        /// by comparing the part before the parenthesis.
        /// </summary>
        private bool SameSqlTypes(string sqlType, string returnType)
        {
            if (sqlType.Equals(returnType))
            {
                return true;
            }

            Match r = Regex.Match(sqlType, @"^(?<type>[^\(]*)\(.*\)");
            return r.Success && (r.Groups["type"].Value == returnType);
        }

        protected IProjection CreateSqlFunction<T>(string sqlCode, params IProjection[] projections)
        {
            return CreateSqlFunction(sqlCode, typeof(T), projections);
        }

        /// <summary>
        /// Wraps a template with ?1, ?2 placeholders into a projection whose arguments are filled
        /// in order from the given projections, typed by the NHibernate type guessed from
        /// returnType.
        /// </summary>
        protected IProjection CreateSqlFunction(string sqlCode, Type returnType, params IProjection[] projections)
        {
            var type = NHibernateUtil.GuessType(returnType);

            return Projections.SqlFunction(new SQLFunctionTemplate(type, sqlCode), type, projections);
        }

        /// <summary>
        /// Same as above, but the result is read through the JSON user type for T.
        /// </summary>
        protected IProjection CreateSqlFunctionFor<T>(string sqlCode, params IProjection[] projections)
        {
            var type = NHibernateUtil.Custom(typeof(JsonUserType<T>));

            return Projections.SqlFunction(new SQLFunctionTemplate(type, sqlCode), type, projections);
        }

        /// <summary>
        /// Same as above, with the result read as a UTC DateTime.
        /// </summary>
        protected IProjection CreateSqlFunctionAsUtcDateTime(string sqlCode, params IProjection[] projections)
        {
            IType type = NHibernateUtil.UtcDateTime;

            return Projections.SqlFunction(new SQLFunctionTemplate(type, sqlCode), type, projections);
        }

        #endregion

        #region specific functions

        /// <summary>
        /// Default hook returns null, so every property uses the generic criterion unless a
        /// subclass overrides it.
        /// </summary>
        protected virtual ICriterion GetFilter<T>(string property, object value)
        {
            return null;
        }

        /// <summary>
        /// Builds the criterion "function(inventory id, value) &gt; 0" from a template where {0} is
        /// the inventory id, {1} the value and {2} the property name. The LIKE template and the
        /// LIKE-converted value are used when the value holds wildcards; otherwise the exact
        /// template and the raw value. Outside InventoryPoco roots, the id comes from an alias
        /// named inventory, so the query must have joined one under that name.
        /// </summary>
        protected ICriterion GetInventoryFilterCustom<T>(string property, object value, string likeValueCustomFunction, string valueCustomFunction)
        {
            InventoryPoco inventory = null;


            string likeValue = GetLikeValue(value.ToString());
            var useLike = !value.ToString().Equals(likeValue);
            var constant = Projections.Constant(useLike ? likeValue : value);

            IProjection[] parameters;
            if (typeof(T) == typeof(InventoryPoco))
            {
                parameters = new IProjection[]
                {
                    Projections.Property(() => rootPoco.Id),
                    constant
                };
            }
            else
            {
                parameters = new IProjection[]
                {
                    Projections.Property(() => inventory.Id),
                    constant
                };
            }

            string customFilter = string.Empty;
            string baseFilter = useLike ? likeValueCustomFunction : valueCustomFunction;
            // {2} is replaced textually first, so string.Format below only fills {0} and {1}.
            baseFilter = baseFilter.Replace("{2}", property);

            if (DialectExtensions.IsMySqlDialect)
            {
                // MySQL inlines the template in parentheses, with ?1 and ?2 filled by the id and
                // value projections.
                customFilter = "(" + string.Format(baseFilter, "?1", "?2") + ")";
            }
            else
            {
                // SQL Server gets one function per property, CustomFilter plus the property name,
                // with both parameters declared as varchar(max).
                customFilter = CreateSqlFunction("CustomFilter" + property, typeof(int), string.Format(baseFilter, "@InventoryId", "@" + property), "@InventoryId varchar(max)", "@" + property + " varchar(max)");
            }

            return Restrictions.Gt(CreateSqlFunction(customFilter, typeof(int), parameters), 0);
        }

        #endregion
    }
}
