/*
 * Builds NHibernate restrictions that limit agent rows to a set of groups, plus helpers that add
 * sort orders by projection alias. An agent records its place in the group tree in seven level
 * columns, GroupLevel1 to GroupLevel7, and counts as in a group when any of those columns holds
 * the group's Id, so the group tests are seven-way disjunctions. The public array-based
 * WithAgentInGroups extensions build one criterion through a private builder and add it only when
 * it is not null. The order helpers write directly into the underlying criteria of a QueryOver, so
 * orders accumulate in call order.
 */
using FluentNHibernate;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using System;
using System.Linq;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Reflection;
using Miletia.Common.Logging;
using Miletia.Dao.Grids;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Utils
{
    public static partial class QueryUtils
    {
        /// <summary>
        /// Package the given requested type aliases and desired groups into a NHibernate criterion
        /// </summary>
        /// <typeparam name="T">The type alias for the agent</typeparam>
        /// <typeparam name="TU">The type alias for the group</typeparam>
        /// <param name="criteria">The original criteria on which the condition is to be appended</param>
        /// <param name="agentAlias">The agent alias</param>
        /// <param name="groupAlias">The group alias</param>
        public static DetachedCriteria WithAgentInGroups<T,TU>(this DetachedCriteria criteria, Expression<Func<T>> agentAlias, Expression<Func<TU>> groupAlias)
            where T : AgentGroupBasePoco
            where TU : GroupManual
        {

            // Compares each of the seven level columns with the Id of the group alias, so an agent
            // and group pair matches when the group sits anywhere on the agent's path; for example
            // GroupLevel2 = 5 and group Id 5 match through the second term. Unlike the array-based
            // builders, no null check on the agent's Group is added here.
            var evalDisjunction = Restrictions.Disjunction()
                .Add(Restrictions.EqProperty(
                    GetPropertyProjection(
                        agentAlias,
                        (T x) => x.GroupLevel1
                    ), GetPropertyProjection(
                        groupAlias,
                        (TU x) => x.Id
                    )
                )).Add(Restrictions.EqProperty(
                    GetPropertyProjection(
                        agentAlias,
                        (T x) => x.GroupLevel2
                    ), GetPropertyProjection(
                        groupAlias,
                        (TU x) => x.Id
                    )
                )).Add(Restrictions.EqProperty(
                    GetPropertyProjection(
                        agentAlias,
                        (T x) => x.GroupLevel3
                    ), GetPropertyProjection(
                        groupAlias,
                        (TU x) => x.Id
                    )
                )).Add(Restrictions.EqProperty(
                    GetPropertyProjection(
                        agentAlias,
                        (T x) => x.GroupLevel4
                    ), GetPropertyProjection(
                        groupAlias,
                        (TU x) => x.Id
                    )
                )).Add(Restrictions.EqProperty(
                    GetPropertyProjection(
                        agentAlias,
                        (T x) => x.GroupLevel5
                    ), GetPropertyProjection(
                        groupAlias,
                        (TU x) => x.Id
                    )
                )).Add(Restrictions.EqProperty(
                    GetPropertyProjection(
                        agentAlias,
                        (T x) => x.GroupLevel6
                    ), GetPropertyProjection(
                        groupAlias,
                        (TU x) => x.Id
                    )
                )).Add(Restrictions.EqProperty(
                    GetPropertyProjection(
                        agentAlias,
                        (T x) => x.GroupLevel7
                    ), GetPropertyProjection(
                        groupAlias,
                        (TU x) => x.Id
                    )
                ));

            // The disjunction is added to the same criteria instance, which is returned so calls
            // can be chained.
            return criteria.Add(evalDisjunction);
        }

        /// <summary>
        /// Variant for any AgentGroupBasePoco subtype, where an evaluation group in the list turns
        /// the group filter off; returns null when no restriction is needed.
        /// </summary>
        private static ICriterion GetAgentInGroupsRestriction<T>(Expression<Func<T>> agentAlias, GroupManual[] groups, bool includeUnassigned)
            where T : AgentGroupBasePoco
        {
            // Projection of the agent's direct Group, used only for the assigned or unassigned
            // test, not for matching Ids.
            var agentGroup = GetPropertyProjection(
                agentAlias,
                (T x) => x.Group
            );
            
            // A null list or any GroupEvaluation entry means every group is allowed, so only the
            // unassigned rule remains to apply.
            if (groups == null || groups.Any(x => x is GroupEvaluation) )
            {
                // not filtering Evaluated - all are allowed
                if (!includeUnassigned)
                {
                    return Restrictions.IsNotNull(agentGroup);
                }

                return null; // no condition, as no filter should be applied at all
            }

            // Null entries are dropped before the Ids are collected.
            var groupIds = groups.Where(x => x != null).Select(x => x.Id).ToArray();

            var evalDisjunction = Restrictions.Disjunction()
                .Add(In(GetPropertyProjection(
                            agentAlias,
                            (T x) => x.GroupLevel1
                        ), groupIds
                    )).Add(In(GetPropertyProjection(
                            agentAlias,
                            (T x) => x.GroupLevel2
                        ), groupIds
                    )).Add(In(GetPropertyProjection(
                            agentAlias,
                            (T x) => x.GroupLevel3
                        ), groupIds
                    )).Add(In(GetPropertyProjection(
                            agentAlias,
                            (T x) => x.GroupLevel4
                        ), groupIds
                    )).Add(In(GetPropertyProjection(
                            agentAlias,
                            (T x) => x.GroupLevel5
                        ), groupIds
                    )).Add(In(GetPropertyProjection(
                            agentAlias,
                            (T x) => x.GroupLevel6
                        ), groupIds
                    )).Add(In(GetPropertyProjection(
                            agentAlias,
                            (T x) => x.GroupLevel7
                        ), groupIds
                    ));

            // Adding IsNull to the disjunction lets agents without a group pass alongside members
            // of the listed groups.
            if (includeUnassigned)
            {
                return evalDisjunction.Add(
                    Restrictions.IsNull(agentGroup)
                );
            }

            // When unassigned agents are excluded, a row must have a group and also match at least
            // one level column.
            return Restrictions.Conjunction().Add(Restrictions.IsNotNull(agentGroup)).Add(evalDisjunction);
        }

        public static ICriteria WithAgentInGroups(this ICriteria criteria, Expression<Func<AgentPoco>> agentAlias, GroupManual[] groups, bool includeUnassigned)
        {
            // This resolves to the private three-argument builder below rather than back to this
            // extension, because no criteria argument is passed.
            var restriction = WithAgentInGroups(agentAlias, groups, includeUnassigned);

            // A null restriction means no filter at all, so nothing is added and the criteria is
            // returned as it was.
            if (restriction != null)
            {
                criteria.Add(restriction);
            }

            return criteria;
        }

        public static DetachedCriteria WithAgentInGroups(this DetachedCriteria criteria, Expression<Func<AgentPoco>> agentAlias, GroupManual[] groups, bool includeUnassigned)
        {
            // Same flow as the ICriteria overload, applied to a DetachedCriteria.
            var restriction = WithAgentInGroups(agentAlias, groups, includeUnassigned);

            if (restriction != null)
            {
                criteria.Add(restriction);
            }

            return criteria;
        }

        /// <summary>
        /// Builds the AgentPoco restriction; here the filter is lifted when the list holds the root
        /// group, found by name, rather than an evaluation group.
        /// </summary>
        private static ICriterion WithAgentInGroups(Expression<Func<AgentPoco>> agentAlias, GroupManual[] groups, bool includeUnassigned)
        {
            var agentGroup = GetPropertyProjection(
                agentAlias,
                (AgentPoco x) => x.Group
            );

            // The null-conditional access tolerates null entries; selecting the root covers the
            // whole tree, so matching level columns would narrow nothing.
            if (groups == null || groups.Any(x => x?.Name == GroupManual.ROOT_GROUP))
            {
                if (!includeUnassigned)
                {
                    return Restrictions.IsNotNull(agentGroup);
                }

                return null;
            }

            var groupIds = groups.Where(x => x != null).Select(x => x.Id).ToArray();

            // Example: groups with Ids 3 and 9 give GroupLevel1 IN (3,9) OR ... OR GroupLevel7 IN
            // (3,9); an agent whose GroupLevel4 is 9 matches through the fourth term.
            var evalDisjunction = Restrictions.Disjunction()
                .Add(In(GetPropertyProjection(agentAlias, (AgentPoco x) => x.GroupLevel1), groupIds))
                .Add(In(GetPropertyProjection(agentAlias, (AgentPoco x) => x.GroupLevel2), groupIds))
                .Add(In(GetPropertyProjection(agentAlias, (AgentPoco x) => x.GroupLevel3), groupIds))
                .Add(In(GetPropertyProjection(agentAlias, (AgentPoco x) => x.GroupLevel4), groupIds))
                .Add(In(GetPropertyProjection(agentAlias, (AgentPoco x) => x.GroupLevel5), groupIds))
                .Add(In(GetPropertyProjection(agentAlias, (AgentPoco x) => x.GroupLevel6), groupIds))
                .Add(In(GetPropertyProjection(agentAlias, (AgentPoco x) => x.GroupLevel7), groupIds));

            // Unassigned agents have a null Group, so an IsNull alternative admits them next to
            // the group members.
            if (includeUnassigned)
            {
                return evalDisjunction.Add(
                    Restrictions.IsNull(agentGroup)
                );
            }

            // Otherwise the agent must be assigned and sit under at least one listed group.
            return Restrictions.Conjunction().Add(Restrictions.IsNotNull(agentGroup)).Add(evalDisjunction);
        }

        /// <summary>
        /// Sorts by the alias of a projection of the query (NHibernate resolves an order name
        /// against the projection aliases first).
        /// </summary>
        public static IQueryOver<T, TU> OrderByAlias<T, TU>(this IQueryOver<T, TU> query, string @alias, SortOrder sortOrder)
        {
            // The order is added by name to the underlying ICriteria; any SortOrder other than
            // Ascending sorts descending. Each call appends a further order rather than replacing
            // earlier ones.
            query.UnderlyingCriteria.AddOrder(new Order(@alias, sortOrder == SortOrder.Ascending));
            return query;
        }

        /// <summary>
        /// Appends a sort on a projection alias after the orders already set.
        /// </summary>
        public static IQueryOver<T, TU> ThenByAlias<T, TU>(this IQueryOver<T, TU> query, string @alias, SortOrder sortOrder)
        {
            // Because OrderByAlias appends, calling it after an earlier order yields a secondary
            // sort.
            return query.OrderByAlias(@alias, sortOrder);
        }

        public static IQueryOver<T, TU> OrderByAlias<T, TU, TV>(this IQueryOver<T, TU> query, string @alias, SortOrder sortOrder)
        {
            // Looks up the alias as a property name on TV and sorts by it through the QueryOver
            // order builder; a blank alias, an unknown name or any exception leaves the query
            // without this order.
            if (!string.IsNullOrWhiteSpace(@alias))
            {
                var type = typeof(TV);
                try
                {
                    // Type.GetProperty matches public properties by exact, case-sensitive name;
                    // with no match no order is added.
                    var prop = type.GetProperty(@alias);
                    if (prop != null)
                    {
                        // Builds a lambda reading the property and converting it to object, so the
                        // order builder can take the property name from the expression; the
                        // Convert boxes value-type properties.
                        var expression = Expression.Lambda<Func<object>>(
                            Expression.Convert(
                                    Expression.Property(
                                        Expression.Parameter(
                                            type,
                                            alias
                                        ),
                                        prop.Name
                                    ),
                                    typeof(object)
                                )
                            );

                        IQueryOverOrderBuilder<T, TU> builder = query.OrderByAlias(expression);
                        // The builder's Asc or Desc applies the order and returns the query.
                        return sortOrder == SortOrder.Ascending ? builder.Asc : builder.Desc;
                    }
                }
                catch (Exception exception)
                {
                    // The error is logged and swallowed, and the query falls through to be
                    // returned without this order.
                    Logger.GetLogger().Error(exception);
                }
            }
            return query;
        }
    }
}
