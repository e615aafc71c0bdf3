/*
 * Turns grid requests into NHibernate criteria: paging, sort orders, filter rules (including the
 * grid's asterisk wildcard convention) and counts of the total rows. The private List core works
 * in a fixed order. It applies paging, then ordering, then filter groups to a DetachedCriteria. It
 * then queues the listing as a future and resolves a count on a clone, so both run together.
 * Filtering has two layers: AddFilters builds one junction per rule group, and AddFilter turns
 * each rule into a restriction after UpdateRuleWhenValueContainsWildcard has rewritten it. Do
 * checks a user's access to a group before running a callback, and the expression helpers build
 * projections from alias lambdas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using NHibernate.Impl;
using NHibernate.Transform;

using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Dao.Exceptions;
using Miletia.Dao.Grids;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Utils.Models;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;

using Expression = System.Linq.Expressions.Expression;

namespace Miletia.Dao.Utils
{
    /// <summary>
    /// Class that contains helpers for QueryUtils
    /// </summary>
    public static partial class QueryUtils
    {
        /// <summary>
        /// Add an order on a column by alias
        /// </summary>
        /// <typeparam name="T">Class that is returned from NHibernate query</typeparam>
        /// <typeparam name="TU">Domain Class</typeparam>
        /// <typeparam name="TV">Return type of property</typeparam>
        /// <param name="query">Not executed NHibernate query</param>
        /// <param name="alias">Column name on which the order must be done</param>
        /// <param name="sortOrder">Ascending or Descending</param>
        /// <returns>NHibernate query as was inserted with apply order if needed</returns>
        public static IQueryOver<T, TU> ThenByAlias<T, TU, TV>(this IQueryOver<T, TU> query, string alias, SortOrder sortOrder)
        {
            // A null or blank alias leaves the query exactly as given, with no order added.
            if (!string.IsNullOrWhiteSpace(alias))
            {
                try
                {
                    // The property is looked up on TV, not on T or TU. GetProperty is
                    // case-sensitive by default, so prop.Name equals alias whenever prop is found.
                    Type t1 = typeof(TV);
                    var prop = t1.GetProperty(alias);
                    // If TV has no such property, control falls through and the query is returned
                    // unordered.
                    if (prop != null)
                    {
                        // The parameter takes the alias string as its name, and the property is
                        // read from it. For alias "Name", the body becomes Name.Name boxed to
                        // object, which is the alias.Property shape that ThenByAlias reads.
                        var param = Expression.Parameter(t1, alias);
                        Expression<Func<object>> lambda = Expression.Lambda<Func<object>>(Expression.Convert(Expression.Property(param, prop.Name), typeof(Object)));
                        var orderResult = query.ThenByAlias(lambda);

                        // Any SortOrder value other than Ascending produces a descending order.
                        return sortOrder == SortOrder.Ascending ? orderResult.Asc : orderResult.Desc;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from reflection or expression building are logged rather than
                    // rethrown, so a bad alias only drops the order. An example is an
                    // AmbiguousMatchException when TV has overloaded indexers.
                    Logger.GetLogger().Error(ex);
                }
            }

            return query;
        }

        /// <summary>
        /// Manage security on groups grid
        /// </summary>
        /// <typeparam name="T">Result type</typeparam>
        /// <param name="daoGroupManual">Group dao</param>
        /// <param name="user">Final user</param>
        /// <param name="groupId">Group to process</param>
        /// <param name="callback">Callback to execute later with the right alias group</param>
        /// <returns>Result of the later query to return how you want</returns>
        public static T Do<T>(this DaoGroupManual daoGroupManual, UserPoco user, int groupId, GroupActionHandler<T> callback)
        {
            // The three arguments are checked before anything touches the DAO, so invalid input
            // never reaches the database.
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            if (groupId < 0)
            {
                throw new ArgumentException("The group id to process must be greater or equal to 0");
            }

            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }

            // targetGroup stays null only when groupId is 0, because the Get call is
            // short-circuited in that case.
            GroupManual targetGroup = null;

            // If 0, no specific group is targeted
            if (groupId != 0 && (targetGroup = daoGroupManual.Get(groupId)) == null)
            {
                // A nonzero id that the DAO cannot resolve is an error, not a request for "no
                // group".
                throw new GroupNotFoundException();
            }

            // In this case we avoid to apply filter and avoid going deeper into the session, we return the supplied result type empty, with stopped = true
            if (targetGroup == null)
            {
                // Test that the user have unassigned 
                if (user.HasUnassigned == false)
                {
                    // With groupId 0, a user without unassigned rights passes only as a super
                    // administrator. Anyone else is rejected.
                    if (!ManagerCommon.IsSuperAdmin(user))
                    {
                        throw new UnauthorizedGroupException();
                    }
                }

                // An empty array with stopped set to true lets the callback return its empty
                // result without adding group filters.
                return callback(new GroupManual[] { }, true);
            }

            // If a super administrator selects the super administration (Group id = 1) no filter will be applied.
            // And if the user have the group root, no filter will be applied
            if (groupId != 1 || !ManagerCommon.IsSuperAdmin(user))
            {
                // Unless a super administrator selects group 1, test that the target group is accessible to the user
                if (!ManagerCommon.CanAccessToGroup(user, targetGroup))
                {
                    // This runs for every case except a super administrator on group 1. For
                    // example, an ordinary user asking for group 1 must still pass
                    // CanAccessToGroup.
                    throw new UnauthorizedGroupException();
                }
            }

            // For a root group the callback receives null instead of an array. This lets it tell
            // this case apart from the groupId 0 case, which passes an empty array.
            if (targetGroup.IsRootGroup)
            {
                return callback(null, true);
            }

            // Only here is stopped false, with a one-element array holding the resolved target
            // group.
            return callback(new GroupManual[] { targetGroup }, false);
        }

        /// <summary>
        /// The entity and result types are the same here. If no countProjection is given, the count
        /// runs over the entity id. If one is given, it is wrapped as a property projection before
        /// the private core is called.
        /// </summary>
        public static IList<T> List<T>(this DetachedCriteria criteria, Expression<Func<T>> orderAlias, ISession session, out int totalRows, 
            GridParameters gridParameters = null, ProjectionBuilder projectionBuilder = null, Expression<Func<object>> countProjection = null) where T : IEntity
        {
            IProjection findProjection = countProjection != null ? (IProjection)Projections.Property(countProjection) : Projections.Id();
            return List<T, T>(criteria, orderAlias, session, out totalRows, gridParameters, projectionBuilder, findProjection);
        }

        /// <summary>
        /// This overload has no count and delegates to the public List&lt;T, TU&gt; that executes a
        /// plain List.
        /// </summary>
        public static IList<T> List<T>(this DetachedCriteria criteria, Expression<Func<T>> orderAlias, ISession session, 
            GridParameters gridParameters = null, ProjectionBuilder projectionBuilder = null) where T : IEntity
        {
            return List<T, T>(criteria, orderAlias, session, gridParameters, projectionBuilder);
        }

        /// <summary>
        /// This works like the single-type overload, but results are returned as TU. That lets
        /// projected rows be mapped to a type other than the entity.
        /// </summary>
        public static IList<TU> List<T, TU>(this DetachedCriteria criteria, Expression<Func<T>> orderAlias, ISession session, out int totalRows,
            GridParameters gridParameters = null, ProjectionBuilder projectionBuilder = null, Expression<Func<object>> countProjection = null) where T : IEntity
        {
            IProjection findProjection = countProjection != null ? (IProjection)Projections.Property(countProjection) : Projections.Id();
            return List<T, TU>(criteria, orderAlias, session, out totalRows, gridParameters, projectionBuilder, findProjection);
        }

        private static IList<TU> List<T, TU>(this DetachedCriteria criteria, Expression<Func<T>> orderAlias, ISession session, out int totalRows,
            GridParameters gridParameters, ProjectionBuilder projectionBuilder, IProjection countProjection) where T : IEntity
        {
            // The order is paging, then sorting, then filters. The chain's return value is not
            // kept: the same criteria instance is turned into an executable query on the next
            // step.
            if (gridParameters != null)
            {
                criteria
                    .SetPageInfo(gridParameters.Offset, gridParameters.Size)
                    .SetOrder(orderAlias, projectionBuilder, gridParameters.SortProperty, gridParameters.SortOrder)
                    .AddFilters(projectionBuilder, gridParameters.Filters);
            }

            ICriteria executableCriteria = criteria.GetExecutableCriteria(session);
            // Future only queues the listing query. It is not sent until something resolves a
            // pending future in the session.
            IEnumerable<TU> listFuture = executableCriteria.Future<TU>();

            // RowCount resolves its own FutureValue. NHibernate sends all pending futures of the
            // session in one batch, so the queued listing travels with the count.
            totalRows = executableCriteria.RowCount(countProjection);

            // The list is materialised only after the count, from results already fetched by that
            // batch.
            return listFuture.ToList();
        }

        public static IList<TU> List<T, TU>(this DetachedCriteria criteria, Expression<Func<T>> orderAlias, ISession session) where T : IEntity
        {
            return List<T, TU>(criteria, orderAlias, session, null, null);
        }

        public static IList<TU> List<T, TU>(this DetachedCriteria criteria, Expression<Func<T>> orderAlias, ISession session, 
            GridParameters gridParameters, ProjectionBuilder projectionBuilder) where T : IEntity
        {
            // Paging, sorting and filters are applied in the same order as in the private core,
            // but the listing runs directly with no count.
            if (gridParameters != null)
            {
                criteria
                    .SetPageInfo(gridParameters.Offset, gridParameters.Size)
                    .SetOrder(orderAlias, projectionBuilder, gridParameters.SortProperty, gridParameters.SortOrder)
                    .AddFilters(projectionBuilder, gridParameters.Filters);
            }

            return criteria.GetExecutableCriteria(session).List<TU>();
        }

        private static int RowCount(this ICriteria criteria, IProjection countProjection)
        {
            // The clone keeps the paging and order changes below from reaching the listing
            // criteria that shares the batch.
            ICriteria countCriteria = CriteriaTransformer.Clone(criteria);

            // A count yields a single row. Paging from offset 0 with one row and no orders keeps
            // the grid's page and sort from reaching the aggregate.
            countCriteria.SetFirstResult(0).SetMaxResults(1).ClearOrders();

            var criteriaImpl = criteria as CriteriaImpl;
            // Without a grouped projection, a plain COUNT over countProjection is enough. COUNT
            // skips null values of that projection.
            if (criteriaImpl == null || criteriaImpl.Projection == null || !criteriaImpl.Projection.IsGrouped)
            {
                return countCriteria.SetProjection(Projections.Count(countProjection)).FutureValue<int>().Value;
            }

            // Group by projection
            var translator = new NHibernate.Loader.Criteria.CriteriaQueryTranslator(criteriaImpl.Session.Factory, criteriaImpl, criteriaImpl.EntityOrClassName, NHibernate.Loader.Criteria.CriteriaQueryTranslator.RootSqlAlias);
            var groupBy = translator.GetGroupBy();

            // The window count(*) OVER () runs after grouping, so every grouped row carries the
            // number of groups. For example, seven groups give TotalRecords 7 on each row, and max
            // results 1 reads only the first.
            IProjection projectionCount = Projections.SqlGroupProjection("count(*) OVER () as TotalRecords", groupBy.ToString(), new[] { "TotalRecords" }, new NHibernate.Type.IType[] { NHibernateUtil.Int32 });
            countCriteria.SetProjection(projectionCount);

            return countCriteria.FutureValue<int>().Value;
        }

        public static IList<T> List<T>(this ICriteria criteria, ISession session, out long totalCount, GridData gridData = null, IProjection counterProjection = null)
        {
            // Grid paging and sorting go on this clone only, so the count built from criteria
            // below is not limited to one page.
            ICriteria listingCriteria = CriteriaTransformer.Clone(criteria);

            // Set the criteria specific to the grid paging and sorting params
            if (gridData != null)
            {
                listingCriteria.AddOrders(gridData.Sorters)
                    .SetFirstResult(gridData.Skip)
                    .SetMaxResults(gridData.Rows);
            }

            ICriteria countCriteria;

            if (counterProjection == null)
            {
                // Without a counter projection, NHibernate derives a row count query from the
                // unpaged criteria.
                countCriteria = CriteriaTransformer.TransformToRowCount(criteria);
            }
            else
            {
                // This counts distinct values of counterProjection, so rows repeated by joins are
                // counted once. The projection is set on criteria itself, but listingCriteria was
                // cloned earlier and keeps its own projection.
                countCriteria = criteria.SetProjection(Projections.Count(Projections.Distinct(counterProjection)))
                    .SetFirstResult(0)
                    .SetMaxResults(1);

                countCriteria.ClearOrders();
            }

            // The count and the listing go in one multi-criteria round trip. The order they are
            // added in fixes their result indexes at 0 and 1.
            var multiCriteria = session.CreateMultiCriteria()
                .Add(countCriteria)
                .Add(listingCriteria);

            var result = multiCriteria.List();

            // The first value of the count list is converted to long. A count result that is not a
            // list raises QueryException.
            if (result[0] is IList countCriteriaResult)
            {
                totalCount = Convert.ToInt64(countCriteriaResult[0]);
            }
            else
            {
                throw new QueryException("Unable to retrieve total count from query");
            }

            var list = new List<T>();

            // Each listing row is cast to T inside foreach, so a row of another type raises
            // InvalidCastException. If the listing result is not a list, an empty list is
            // returned.
            if (result[1] is IList listingCriteriaResult)
            {
                foreach (T entity in listingCriteriaResult)
                {
                    list.Add(entity);
                }
            }

            return list;
        }

        /// <summary>
        /// Replaces the grid wildcard char with the Sql one
        /// </summary>
        /// <param name="value">Value to sqlize</param>
        /// <returns>Sqlized value</returns>
        private static string Sqlize(string value)
        {
            // Every asterisk becomes a SQL percent sign, for example "ab*cd" becomes "ab%cd". A
            // null value would throw here.
            return value.Replace('*', '%');
        }

        /// <summary>
        /// Handles the grid quirk of adding control wildcard char to extend the filter
        /// </summary>
        /// <param name="rule">filter rule to update</param>
        private static void UpdateRuleWhenValueContainsWildcard(GridFilterRule rule)
        {
            // Blank values carry no wildcard and are left as they are.
            if (string.IsNullOrWhiteSpace(rule.Value))
            {
                return;
            }

            var startAsteriskIndex = rule.Value.IndexOf('*');
            var endAsteriskIndex = rule.Value.LastIndexOf('*');

            // Without any asterisk the rule is left unchanged. When IndexOf returns -1,
            // LastIndexOf does too.
            if (startAsteriskIndex == -1 && endAsteriskIndex == -1)
            {
                return;
            }

            // This is true only for a single asterisk at index 0. Each flag names where the
            // asterisk sits, and the operator chosen is the opposite end: "*abc" means the value
            // ends with "abc".
            var beginsWithSpecifier = startAsteriskIndex == 0 && endAsteriskIndex == 0;
            // For "abc*" of length 4, both indexes are 3, so this is true and the rule becomes
            // BeginsWith "abc". A lone "*" sets both flags, and the begins check wins, giving
            // EndsWith with an empty value.
            var endWithsSpecifier = startAsteriskIndex == rule.Value.Length - 1 && endAsteriskIndex == rule.Value.Length - 1;
            // Every other placement counts as contains, such as "a*c" or "*abc*". The asterisks
            // stay in the value and later become percent signs, so "*abc*" is matched as %abc%
            // inside an Anywhere like.
            var containSpecifier = startAsteriskIndex != -1 && endAsteriskIndex != -1 && !beginsWithSpecifier && !endWithsSpecifier;

            // Only Equal and NotEqual are rewritten. Like operators keep their asterisks, which
            // Sqlize converts, and comparison operators pass the asterisk through FormatValue
            // unchanged.
            switch (rule.Operator)
            {
                case GridFilterRuleOperator.Equal:
                    if (beginsWithSpecifier)
                    {
                        rule.Operator = GridFilterRuleOperator.EndsWith;
                        rule.Value = rule.Value.Substring(1);
                        return;
                    }

                    if (endWithsSpecifier)
                    {
                        rule.Operator = GridFilterRuleOperator.BeginsWith;
                        rule.Value = rule.Value.Substring(0, rule.Value.Length - 1);
                        return;
                    }

                    if (containSpecifier)
                    {
                        rule.Operator = GridFilterRuleOperator.Contains;
                        return;
                    }

                    break;

                // NotEqual mirrors the Equal cases with the negated like operators. A value that
                // is stripped loses only the single edge asterisk.
                case GridFilterRuleOperator.NotEqual:
                    if (beginsWithSpecifier)
                    {
                        rule.Operator = GridFilterRuleOperator.DoesNotEndWith;
                        rule.Value = rule.Value.Substring(1);
                        return;
                    }

                    if (endWithsSpecifier)
                    {
                        rule.Operator = GridFilterRuleOperator.DoesNotBeginWith;
                        rule.Value = rule.Value.Substring(0, rule.Value.Length - 1);
                        return;
                    }

                    if (containSpecifier)
                    {
                        rule.Operator = GridFilterRuleOperator.DoesNotContain;
                        return;
                    }

                    break;
            }
        }

        private static Junction AddFilter(this Junction junction, GridFilterRule rule, ProjectionBuilder projectionBuilder)
        {
            // The builder maps a grid field name to a projection. If there is no builder, or it
            // returns null, the field name is used directly as a property path.
            var projection = projectionBuilder != null ? projectionBuilder(rule.Field) : null;
            IProjection seed = (IProjection)projection ?? Projections.Property(rule.Field);

            // The field's CLR type is known only when the projection is a TypedProjection.
            // Otherwise FormatValue receives null as the type.
            var typedProjection = seed as TypedProjection;
            var fieldType = typedProjection != null ? typedProjection.Type : null;

            // This must run before the switch, because it can change both the operator and the
            // value. It changes the caller's rule object, so the grid parameters keep the
            // rewritten rule.
            UpdateRuleWhenValueContainsWildcard(rule);

            switch (rule.Operator)
            {
                case GridFilterRuleOperator.BeginsWith:
                    // The like operators match case-insensitively on the wildcard-converted text.
                    // The comparison operators below instead convert the raw value through
                    // FormatValue using the field type.
                    return junction.Add(Restrictions.InsensitiveLike(seed, Sqlize(rule.Value), MatchMode.Start));
                case GridFilterRuleOperator.Contains:
                    return junction.Add(Restrictions.InsensitiveLike(seed, Sqlize(rule.Value), MatchMode.Anywhere));
                case GridFilterRuleOperator.DoesNotBeginWith:
                    return junction.Add(Restrictions.Not(Restrictions.InsensitiveLike(seed, Sqlize(rule.Value), MatchMode.Start)));
                case GridFilterRuleOperator.DoesNotContain:
                    return junction.Add(Restrictions.Not(Restrictions.InsensitiveLike(seed, Sqlize(rule.Value), MatchMode.Anywhere)));
                case GridFilterRuleOperator.DoesNotEndWith:
                    return junction.Add(Restrictions.Not(Restrictions.InsensitiveLike(seed, Sqlize(rule.Value), MatchMode.End)));
                case GridFilterRuleOperator.EndsWith:
                    return junction.Add(Restrictions.InsensitiveLike(seed, Sqlize(rule.Value), MatchMode.End));
                case GridFilterRuleOperator.Equal:
                    return junction.Add(Restrictions.Eq(seed, FormatValue(rule.Value, fieldType)));
                case GridFilterRuleOperator.Greater:
                    return junction.Add(Restrictions.Gt(seed, FormatValue(rule.Value, fieldType)));
                case GridFilterRuleOperator.GreaterOrEqual:
                    return junction.Add(Restrictions.Ge(seed, FormatValue(rule.Value, fieldType)));
                case GridFilterRuleOperator.Less:
                    return junction.Add(Restrictions.Lt(seed, FormatValue(rule.Value, fieldType)));
                case GridFilterRuleOperator.LessOrEqual:
                    return junction.Add(Restrictions.Le(seed, FormatValue(rule.Value, fieldType)));
                case GridFilterRuleOperator.NotEqual:
                    // In SQL, comparing NULL with a value is never true. The explicit IsNull
                    // branch makes rows with an undefined field count as not equal to a non-blank
                    // value.
                    if (!string.IsNullOrWhiteSpace(rule.Value))
                    {
                        var undefinedValues = Restrictions.IsNull(seed);
                        var undefinedValue2 = Restrictions.Not(Restrictions.Eq(seed, FormatValue(rule.Value, fieldType)));

                        return junction.Add(Restrictions.Or(undefinedValues, undefinedValue2));
                    }
                    else
                    {
                        // A blank value instead keeps only rows that have a value different from
                        // the formatted blank one. Null rows are excluded here.
                        var undefinedValues = Restrictions.IsNotNull(seed);
                        var undefinedValue2 = Restrictions.Not(Restrictions.Eq(seed, FormatValue(rule.Value, fieldType)));

                        return junction.Add(Restrictions.And(undefinedValues, undefinedValue2));
                    }
                // Operators not listed here add nothing, and the junction is returned unchanged.
                default:
                    return junction;
            }
        }

        private static DetachedCriteria AddFilters(this DetachedCriteria criteria, ProjectionBuilder projectionBuilder, GridFilters[] filters)
        {
            // No filter, so we skip
            if (filters == null || filters.Length == 0)
            {
                return criteria;
            }

            // Each group becomes its own junction added to the criteria. Criteria restrictions are
            // ANDed, so separate groups all have to match.
            foreach (var groupRules in filters)
            {
                criteria = AddFilters(criteria, projectionBuilder, groupRules);
            }

            return criteria;
        }

        private static DetachedCriteria AddFilters(this DetachedCriteria criteria, ProjectionBuilder projectionBuilder, GridFilters filters)
        {
            // No filter, so we skip
            if (filters == null || filters.Rules.Count == 0)
            {
                return criteria;
            }

            Junction junction;

            switch (filters.GroupOperator)
            {
                case GridFilterGroupOperator.And:
                    junction = Restrictions.Conjunction();
                    break;
                case GridFilterGroupOperator.Or:
                    junction = Restrictions.Disjunction();
                    break;
                // A group operator other than And or Or drops the whole group silently.
                default:
                    return criteria;
            }

            foreach (GridFilterRule rule in filters.Rules)
            {
                junction = AddFilter(junction, rule, projectionBuilder);
            }

            // One junction per group: an Or group still adds a single restriction, which matches
            // when any of its rules matches.
            return criteria.Add(junction);
        }

        /// <summary>
        /// Add all filters inside the query via criteria
        /// </summary>
        /// <typeparam name="T">Query type</typeparam>
        /// <param name="criteria">Query without filter</param>
        /// <param name="filters">Filters</param>
        /// <param name="propertyResolver">Resolve property names</param>
        /// <param name="valueResolver">Resolve printed value</param>
        /// <returns>Query with filters defined if any</returns>
        public static T AddFilters<T>(this T criteria, GridFilters filters,
            Func<string, IDictionary<string, object>, IProjection> propertyResolver = null, Func<string, string, object> valueResolver = null) where T : ICriteria
        {
            // This public variant differs from the private one in several ways. It uses
            // case-sensitive Like with no asterisk rewriting, and NotEqual has no null handling.
            if (filters == null)
            {
                return criteria;
            }

            Junction junction;

            switch (filters.GroupOperator)
            {
                case GridFilterGroupOperator.And:
                    junction = Restrictions.Conjunction();
                    break;
                case GridFilterGroupOperator.Or:
                    junction = Restrictions.Disjunction();
                    break;
                default:
                    return criteria;
            }

            foreach (GridFilterRule rule in filters.Rules)
            {
                // The resolver is always given a null dictionary. Whatever projection it returns
                // is used as is.
                var property = propertyResolver != null ? propertyResolver(rule.Field, null) : Projections.Property(rule.Field);
                switch (rule.Operator)
                {
                    case GridFilterRuleOperator.BeginsWith:
                        junction.Add(Restrictions.Like(property, rule.Value, MatchMode.Start));
                        break;
                    case GridFilterRuleOperator.Contains:
                        junction.Add(Restrictions.Like(property, rule.Value, MatchMode.Anywhere));
                        break;
                    case GridFilterRuleOperator.DoesNotBeginWith:
                        junction.Add(Restrictions.Not(Restrictions.Like(property, rule.Value, MatchMode.Start)));
                        break;
                    case GridFilterRuleOperator.DoesNotContain:
                        junction.Add(Restrictions.Not(Restrictions.Like(property, rule.Value, MatchMode.Anywhere)));
                        break;
                    case GridFilterRuleOperator.DoesNotEndWith:
                        junction.Add(Restrictions.Not(Restrictions.Like(property, rule.Value, MatchMode.End)));
                        break;
                    case GridFilterRuleOperator.EndsWith:
                        junction.Add(Restrictions.Like(property, rule.Value, MatchMode.End));
                        break;
                    case GridFilterRuleOperator.Equal:
                        // If valueResolver returns null, the raw string value is compared instead.
                        // This fallback is repeated for each comparison operator below.
                        junction.Add(Restrictions.Eq(property, valueResolver != null ? valueResolver(rule.Field, rule.Value) ?? rule.Value : rule.Value));
                        break;
                    case GridFilterRuleOperator.Greater:
                        junction.Add(Restrictions.Gt(property, valueResolver != null ? valueResolver(rule.Field, rule.Value) ?? rule.Value : rule.Value));
                        break;
                    case GridFilterRuleOperator.GreaterOrEqual:
                        junction.Add(Restrictions.Ge(property, valueResolver != null ? valueResolver(rule.Field, rule.Value) ?? rule.Value : rule.Value));
                        break;
                    case GridFilterRuleOperator.Less:
                        junction.Add(Restrictions.Lt(property, valueResolver != null ? valueResolver(rule.Field, rule.Value) ?? rule.Value : rule.Value));
                        break;
                    case GridFilterRuleOperator.LessOrEqual:
                        junction.Add(Restrictions.Le(property, valueResolver != null ? valueResolver(rule.Field, rule.Value) ?? rule.Value : rule.Value));
                        break;
                    case GridFilterRuleOperator.NotEqual:
                        // This is a plain negated equality, so, unlike the private AddFilter, rows
                        // whose property is null are not added back.
                        junction.Add(Restrictions.Not(Restrictions.Eq(property, valueResolver != null ? valueResolver(rule.Field, rule.Value) ?? rule.Value : rule.Value)));
                        break;
                }
            }

            // The switch has no default, so rules with other operators are skipped. The junction
            // is added even when no rule contributed to it.
            return (T)criteria.Add(junction);
        }

        private static T AddOrder<T>(this T criteria, string property, SortOrder order = SortOrder.Ascending) where T : ICriteria
        {
            // A blank property name adds no order instead of failing.
            if (string.IsNullOrWhiteSpace(property))
            {
                return criteria;
            }

            var propertyProjection = Projections.Property(property);
            var orderExpression = order == SortOrder.Ascending ? Order.Asc(propertyProjection) : Order.Desc(propertyProjection);

            return (T)criteria.AddOrder(orderExpression);
        }

        /// <summary>
        /// Apply an order using a propertyProjection
        /// </summary>
        /// <typeparam name="T">NHibernate criteria type</typeparam>
        /// <param name="criteria">NHibernate criteria to order</param>
        /// <param name="projection">Projection used for order</param>
        /// <param name="order">Order</param>
        /// <returns>criteria with the order applied</returns>
        public static T AddOrder<T>(this T criteria, IProjection projection, SortOrder order = SortOrder.Ascending) where T : ICriteria
        {
            // The projection overload rejects null, whereas the string overload ignores a blank
            // name.
            if (projection == null)
            {
                throw new ArgumentNullException("projection");
            }

            var orderExpression = order == SortOrder.Ascending ? Order.Asc(projection) : Order.Desc(projection);

            return (T)criteria.AddOrder(orderExpression);
        }

        private static T AddOrders<T>(this T criteria, params Sorter[] sorters) where T : ICriteria
        {
            if (sorters == null || sorters.Length == 0)
            {
                return criteria;
            }

            foreach (var sorter in sorters)
            {
                // Sorters are matched by their runtime type. A sorter that is neither a
                // PropertySorter nor a ProjectionSorter is ignored.
                var propertySorter = sorter as PropertySorter;
                if (propertySorter != null)
                {
                    // Orders are added in array order, so the first sorter is the primary sort and
                    // later ones only break ties.
                    AddOrder(criteria, propertySorter.Property, propertySorter.Order);
                }
                else
                {
                    var projectionSorter = sorter as ProjectionSorter;
                    if (projectionSorter != null)
                    {
                        AddOrder(criteria, projectionSorter.Projection, projectionSorter.Order);
                    }
                }
            }

            return criteria;
        }

        /// <summary>
        /// Find a property from a query with an alias
        /// </summary>
        /// <typeparam name="T">Domain object</typeparam>
        /// <param name="alias">Expression function</param>
        /// <param name="property">Property as string</param>
        /// <returns>Projection corresponding to : alias.Property</returns>
        public static TypedProjection FindProperty<T>(this Expression<Func<T>> alias, string property) where T : IEntity
        {
            // The property is looked up on the type of the alias expression's body, for example
            // the type of the alias variable in an expression such as () => groupAlias. A name
            // that is not found returns null instead of throwing.
            var member = alias.Body.Type.GetProperty(property);
            if (member == null)
            {
                return null;
            }

            Expression<Func<object>> exp = Miletia.Common.Utils.Utils.GetExpression(Expression.Property(alias.Body, member));
            // Keeping the property's CLR type on the projection lets AddFilter pass it to
            // FormatValue when a builder returns this projection.
            return new TypedProjection(Projections.Property(exp), member.PropertyType)
            {
                Alias = Miletia.Common.Utils.Utils.GetMember(alias.Body),
                Property = property
            };
        }

        private static Expression<Func<object>> GetProperty<T, TU>(this Expression<Func<T>> alias, Expression<Func<T, TU>> property) where T : Entity
        {
            // The typed alias.Property expression is converted to Func<object>, which is the form
            // Projections.Property accepts.
            return Miletia.Common.Utils.Utils.ConvertExpression<TU, object>(GetPropertyExpression(alias, property));
        }

        public static IProjection GetPropertyProjection<T>(this Expression<Func<T>> property)
        {
            // Boxing the expression to object lets any property type be used as a projection.
            return Projections.Property(Miletia.Common.Utils.Utils.ConvertExpression<T, object>(property));
        }

        public static IProjection GetPropertyProjection<T, U>(this Expression<Func<T>> alias, Expression<Func<T, U>> property) where T : Entity
        {
            // For alias () => groupAlias and property g => g.Name, this gives the projection for
            // groupAlias.Name.
            return Projections.Property(GetProperty(alias, property));
        }

        private static Expression<Func<U>> GetPropertyExpression<T, U>(this Expression<Func<T>> alias, Expression<Func<T, U>> property) where T : Entity
        {
            if (alias == null)
            {
                throw new ArgumentNullException("alias");
            }

            if (property == null)
            {
                throw new ArgumentNullException("property");
            }

            // Only property accesses are accepted. A field or method body in the lambda has no
            // PropertyInfo and raises ArgumentException.
            var member = property.Body.GetMember() as PropertyInfo;
            if (member == null)
            {
                throw new ArgumentException("property is not a property expression");
            }

            // The property is taken from the lambda and rebound onto the alias body, so the
            // parameter of the property lambda is dropped.
            return Expression.Property(alias.Body, member).GetExpression<U>();
        }

        /// <summary>
        /// Apply the choosen breadcrumb on an agentgroup like query
        /// </summary>
        /// <typeparam name="T">AgentGroup dao object</typeparam>
        /// <param name="criteria">Query without filter</param>
        /// <param name="agentGroupAlias">Alias on agent group</param>
        /// <param name="breadcrumbGroup">Group id choosen</param>
        /// <param name="breadcrumbDevice">Device id choosen</param>
        /// <returns>Query with the breadcrumb filter applied if any</returns>
        public static ICriteria ApplyBreadcrumb<T>(
            this ICriteria criteria,
            Expression<Func<T>> agentGroupAlias,
            int? breadcrumbGroup,
            Guid breadcrumbDevice) where T : AgentGroupBasePoco
        {
            // A null criterion from GetBreadcrumbCriterion returns the criteria unchanged, with no
            // restriction added.
            var criterion = GetBreadcrumbCriterion(agentGroupAlias, breadcrumbGroup, breadcrumbDevice);
            if (criterion != null)
            {
                return criteria.Add(criterion);
            }

            return criteria;
        }
    }
}
