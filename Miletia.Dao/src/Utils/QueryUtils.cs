/*
 * Extends NHibernate QueryOver and Criteria queries with reusable filters for agents, tasks and
 * groups, plus helpers that count rows and render SQL. Agent filters require an agent to be
 * enrolled and fully licensed and not removed, or they limit agents to the groups a user may see.
 * The IN helpers in this file feed every group filter and WhereIn overload. Most helpers add their
 * criterion to the query they receive and return that same query, so they can be chained, and
 * every added clause is ANDed with what the query already holds.
 */
using Newtonsoft.Json.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.Impl;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;

namespace Miletia.Dao.Utils
{
	public static partial class QueryUtils
	{
		/// <summary>
		/// Holds a list of alias names for each query object. The table holds its keys weakly, so
		/// an entry is dropped when its query is collected. The field can be null, which Clean
		/// checks for.
		/// </summary>
		private static System.Runtime.CompilerServices.ConditionalWeakTable<IQueryOver, IList<string>> aliases;

		/// <summary>
		/// Drops the aliases recorded for this query. The query itself is returned unchanged.
		/// </summary>
		public static IQueryOver<T, V> Clean<T, V>(this IQueryOver<T, V> query)
		{
			// aliases is a static table shared by all callers, so every access takes the
			// lock.
			lock (lockAliases)
			{
				if (aliases != null)
				{
					aliases.Remove(query);
				}
			}

			return query;
		}

		/// <summary>
		/// Narrows an agent subquery to what the user may see, using the group levels of the agent
		/// group view. When no criterion results, the query is left unchanged.
		/// </summary>
		internal static void FilterOnUserScope<T>(IQueryOver<T, T> subQueryScope, UserPoco user, AgentGroupViewPoco AgentGroupView, DaoTransaction transaction)
		{
			ICriterion criterion = null;
			if (!ManagerCommon.hasAllGroupRights(user))
			{
				// An empty disjunction matches no row, so an empty granted list yields no agent.
				criterion = Restrictions.Disjunction();
				foreach (var g in user.GroupsGranted)
				{
					int id = (int)(transaction.Session.GetIdentifier(g));
					// Matches an agent whose group hierarchy holds the granted group at any of the
					// seven levels. Granted group 12, for example, matches an agent whose group 12
					// sits at level 3 under two parent groups.
					ICriterion selectedCriterion = Restrictions.Disjunction()
							 .Add(Restrictions.Eq(Projections.Property(() => AgentGroupView.GroupLevel1), id))
							 .Add(Restrictions.Eq(Projections.Property(() => AgentGroupView.GroupLevel2), id))
							 .Add(Restrictions.Eq(Projections.Property(() => AgentGroupView.GroupLevel3), id))
							 .Add(Restrictions.Eq(Projections.Property(() => AgentGroupView.GroupLevel4), id))
							 .Add(Restrictions.Eq(Projections.Property(() => AgentGroupView.GroupLevel5), id))
							 .Add(Restrictions.Eq(Projections.Property(() => AgentGroupView.GroupLevel6), id))
							 .Add(Restrictions.Eq(Projections.Property(() => AgentGroupView.GroupLevel7), id));

					if (criterion == null)
					{
						criterion = selectedCriterion;
					}
					else
					{
						// Each granted group is ORed in, so an agent passes if any of the granted
						// groups matches.
						criterion = Restrictions.Or(criterion, selectedCriterion);
					}
				}
			}
			else if(!user.HasUnassigned)
            {
                // A user with all group rights but without unassigned access sees every agent that
                // has a group.
                ICriterion selectedCriterion = Restrictions.IsNotNull(Projections.Property(() => AgentGroupView.Group));

                if (criterion == null)
                {
                    criterion = selectedCriterion;
                }
                else
                {
                    criterion = Restrictions.Or(criterion, selectedCriterion);
                }
            }


			if (user.HasUnassigned)
			{
				ICriterion selectedCriterion = Restrictions.IsNull(Projections.Property(() => AgentGroupView.Group));

				// Unassigned agents are only ORed onto a filter that already exists. A user with
				// all group rights and unassigned access keeps a null criterion, so no filter is
				// added and every agent passes.
				if (criterion != null)
				{
					criterion = Restrictions.Or(criterion, selectedCriterion);
				}
			}

			if (criterion != null)
			{
				subQueryScope.And(criterion);
			}
		}

		internal static IQueryOver<AgentPoco, AgentPoco> AddAgentEnrolledRestriction(this IQueryOver<AgentPoco, AgentPoco> query)
		{
			// An agent counts as enrolled only if all three hold: not removed, FULL licence and
			// state ENROLLED.
			return query.WhereNot(x => x.Removed).And(x => x.Licence == LicenseType.FULL).And(x=>x.EnrollementState == EnrollementState.ENROLLED);
		}

		private static ICriterion GetAgentEnrolledRestriction<T>(this Expression<Func<T>> alias) where T : Entity, IEnrolledAgentInfo
		{
			return Restrictions.Conjunction()
							.Add(Restrictions.Eq(GetPropertyProjection(alias, (T x) => x.EnrollementState), EnrollementState.ENROLLED))
							.Add(Restrictions.Eq(GetPropertyProjection(alias, (T x) => x.Licence), LicenseType.FULL))
					.Add(Restrictions.Eq(GetPropertyProjection(alias, (T x) => x.Removed), false));
		}

		/// <summary>
		/// Builds the opposite of the enrolled test, limited to fully licensed agents. It matches a
		/// FULL agent that is either not in state ENROLLED or removed, so agents with any other
		/// licence match neither restriction.
		/// </summary>
		private static ICriterion GetAgentNotEnrolledRestriction<T>(this Expression<Func<T>> alias) where T : Entity, IEnrolledAgentInfo
		{
			return Restrictions.Conjunction()
					.Add(Restrictions.Eq(GetPropertyProjection(alias, (T x) => x.Licence), LicenseType.FULL))
					 .Add(Restrictions.Disjunction()
						 .Add(Restrictions.Not(Restrictions.Eq(GetPropertyProjection(alias, (T x) => x.EnrollementState), EnrollementState.ENROLLED)))
					   .Add(Restrictions.Eq(GetPropertyProjection(alias, (T x) => x.Removed), true)));
		}

		public static ICriteria ApplyAgentEnrolledRestriction<T>(this ICriteria criteria, Expression<Func<T>> alias) where T : Entity, IEnrolledAgentInfo
		{
			return criteria.Add(GetAgentEnrolledRestriction(alias));
		}

		public static DetachedCriteria ApplyAgentEnrolledRestriction<T>(this DetachedCriteria criteria, Expression<Func<T>> alias) where T : Entity, IEnrolledAgentInfo
		{
			return criteria.Add(GetAgentEnrolledRestriction(alias));
		}

		public static ICriteria ApplyAgentNotEnrolledRestriction<T>(this ICriteria criteria, Expression<Func<T>> alias) where T : Entity, IEnrolledAgentInfo
		{
			return criteria.Add(GetAgentNotEnrolledRestriction(alias));
		}


		/// <summary>
		/// Applies the same three enrolled conditions to an alias that the query has already
		/// joined, rather than to its root.
		/// </summary>
		internal static IQueryOver<T, T> AddAgentEnrolledRestriction<T>(this IQueryOver<T, T> query, AgentPoco agent)
		{
			return query.WhereNot(() => agent.Removed).And(() => agent.Licence == LicenseType.FULL).And(() => agent.EnrollementState == EnrollementState.ENROLLED);
		}

		internal static IQueryOver<T, T> AddAgentEnrolledRestriction<T>(this IQueryOver<T, T> query, AgentGroupViewPoco AgentGroupView)
		{
			return query.WhereNot(() => AgentGroupView.Removed).And(() => AgentGroupView.License == LicenseType.FULL).And(() => AgentGroupView.EnrollementState == EnrollementState.ENROLLED);
		}

		internal static IQueryOver<T, AgentPoco> AddAgentEnrolledRestrictionOnJoin<T>(this IQueryOver<T, AgentPoco> query)
		{
			return query.Where(x => !x.Removed).And(x => x.Licence == LicenseType.FULL).And(x=>x.EnrollementState== EnrollementState.ENROLLED);
		}

		internal static IQueryOver<T, AgentIdentifierLightPoco> AddAgentEnrolledRestrictionOnJoin<T>(this IQueryOver<T, AgentIdentifierLightPoco> query)
		{
			return query.Where(x => !x.Removed).And(x => x.Licence == LicenseType.FULL).And(x => x.EnrollementState == EnrollementState.ENROLLED);
		}

		public static IQueryOver<AgentPoco, AgentPoco> AddUnassignedRestriction(this IQueryOver<AgentPoco, AgentPoco> query)
		{
			ICriterion criterion = Restrictions.IsNull(Projections.Property<AgentPoco>(x => x.Group));

			return query.Where(criterion);
		}

		/// <summary>
		/// A null list leaves the query untouched. JoinAlias makes an inner join by default, so
		/// once a list is given, agents without a group drop out.
		/// </summary>
		public static IQueryOver<AgentPoco, AgentPoco> AddGroupsRestriction(this IQueryOver<AgentPoco, AgentPoco> query, ICollection<int> groups)
		{
			if (groups != null)
			{
				GroupManual group = null;
				query.JoinAlias(x => x.Group, () => group);

				ICriterion criterion = In(() => group.Id, groups);

				query.UnderlyingCriteria.Add(criterion);
			}

			return query;
		}

		/// <summary>
		/// A super admin gets no restriction. Anyone else gets a disjunction of the scope groups
		/// and, when the user has unassigned access, of agents without a group.
		/// </summary>
		public static IQueryOver<AgentPoco, AgentPoco> AddScopeRestriction(this IQueryOver<AgentPoco, AgentPoco> query, Expression<Func<AgentPoco>> agentAlias, UserPoco user, ICollection<int> scope = null)
		{
			if (!ManagerCommon.IsSuperAdmin(user))
			{
				Junction criterion = new Disjunction();
				if (scope != null)
				{
					GroupManual group = null;
					query.JoinAlias(agentAlias.GetProperty<AgentPoco, GroupManual>(x => x.Group), () => group);

					criterion.Add(In(() => group.Id, scope));
				}

				if (user.HasUnassigned)
				{
					criterion.Add(Restrictions.IsNull(agentAlias.GetPropertyProjection<AgentPoco, GroupManual>(x => x.Group)));
				}

				query.UnderlyingCriteria.Add(criterion);
			}

			return query;
		}

		public static ICriterion PropertyIn<T>(Expression<Func<T>> property, DetachedCriteria criteria)
		{
			return Subqueries.PropertyIn(property.GetBodyMemberName(), criteria);
		}

		private static object FormatValue(string value, System.Type type)
		{
			// A null type or a string type returns the value as it is, even when that value is
			// null.
			if ((type == null) || (type == typeof(string)))
			{
				return value;
			}

			if (value == null)
			{
				return null;
			}

			if (type == typeof(Guid))
			{
				// A Guid comes back as a quoted string rather than a Guid value.
				return "'" + value + "'";
			}

			if (type.IsEnum)
			{
				// Enum names are matched without regard to case. A name that is not defined in the
				// enum throws.
				return Enum.Parse(type, value, true);
			}

			// Any other type uses Convert.ChangeType, which throws when the text cannot be
			// converted to that type.
			return Convert.ChangeType(value, type);
		}

		public static ICriterion In<T>(this IProjection projection, IEnumerable<T> values)
		{
			if (values == null)
			{
				// A null list is treated as empty instead of failing.
				values = Array.Empty<T>();
			}

			AbstractCriterion result;
			if (typeof(T) == typeof(Guid) || typeof(T) == typeof(string))
			{
				// Guids and strings are turned into quoted literals with each single quote
				// doubled. For example, O'Neil becomes 'O''Neil'.
				var stringValues = values.Select(x => $"'{Convert.ToString(x).Replace("'", "''")}'").ToArray();
				result = new ParameterlessInExpression<string>(projection, stringValues);
			}
			else
			{
				// Other types are passed on as they are, as a list.
				result = new ParameterlessInExpression<T>(projection, values.ToList());
			}

			return result;
		}

		public static ICriterion In<TArray>(Expression<Func<object>> expression, IEnumerable<TArray> values)
		{
			return In(Projections.Property(expression), values);
		}

		public static ICriterion In<TRoot, TArray>(Expression<Func<TRoot, object>> expression, IEnumerable<TArray> values)
		{
			return In(Projections.Property(expression), values);
		}

		public static IQueryOver<TaskPoco, TaskPoco> ExcludeScheduledTaskEntity(this IQueryOver<TaskPoco, TaskPoco> query)
		{
			var subqueryDetailIdStatus = Projections.Property<SchedulingConfiguration>(s => s.EntityId);
			// Selects the distinct non-null EntityId values of every scheduling configuration. The
			// IsNotNull filter matters because in SQL, NOT IN against a list that holds a NULL is
			// never true, and that would exclude every task.
			var subqueryNotnullDetailIdStatus = QueryOver.Of<SchedulingConfiguration>()
														 .Select(Projections.Distinct(subqueryDetailIdStatus))
														 .Where(Restrictions.IsNotNull(subqueryDetailIdStatus));

			// Leaves out any task whose Id is the current entity of a scheduling configuration.
			query.WithSubquery.WhereProperty(x => x.Id).NotIn(subqueryNotnullDetailIdStatus);

			var subqueryDetailIdLastStatus = Projections.Property<SchedulingConfiguration>(s => s.LastEntity);
			var subqueryNotnullDetailIdLastStatus = QueryOver.Of<SchedulingConfiguration>()
															 .Select(Projections.Distinct(subqueryDetailIdLastStatus))
															 .Where(Restrictions.IsNotNull(subqueryDetailIdLastStatus));

			// Also leaves out any task whose Id is a configuration's last entity. Both NOT IN
			// clauses are ANDed together.
			query.WithSubquery.WhereProperty(x => x.Id).NotIn(subqueryNotnullDetailIdLastStatus);

			return query;
		}

		public static QueryOver<TRoot, TRoot> WhereIn<TRoot, TArray>(this QueryOver<TRoot, TRoot> query, Expression<Func<TRoot, object>> expression, ICollection<TArray> values)
		{
			ICriterion criterion = In(expression, values);
			// Adding the criterion to the underlying criteria ANDs it with the conditions the
			// query already has.
			query.UnderlyingCriteria.Add(criterion);
			return query;
		}
		public static IQueryOver<TRoot, TRoot> WhereIn<TRoot, TArray>(this IQueryOver<TRoot, TRoot> query, Expression<Func<object>> expression, ICollection<TArray> values)
		{
			ICriterion criterion = In(expression, values);
			query.UnderlyingCriteria.Add(criterion);
			return query;
		}
		public static IQueryOver<TRoot, TRoot> WhereIn<TRoot, TArray>(this IQueryOver<TRoot, TRoot> query, Expression<Func<TRoot, object>> expression, ICollection<TArray> values)
		{
			ICriterion criterion = In(expression, values);
			query.UnderlyingCriteria.Add(criterion);
			return query;
		}

		public static int CountDistinct<TRoot>(this IQueryOver<TRoot, TRoot> query) where TRoot : Entity
		{
			// Projecting on a clone leaves the caller's query free of the count projection, so it
			// can still be listed afterwards.
			var clone = query.Clone();
			// Counting distinct Ids means joins that repeat a root row do not inflate the total.
			// SingleOrDefault gives 0 when no row comes back.
			return clone.Select(Projections.CountDistinct<TRoot>(t => t.Id)).SingleOrDefault<int>();
		}

		public static string ToSql<T>(this IQueryOver<T, T> query)
		{
			var criteria = query.UnderlyingCriteria;
			// A query with no underlying criteria yields null instead of SQL text.
			if (criteria == null)
				return null;
			return criteria.ToSql();
		}
	}
}
