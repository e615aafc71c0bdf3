/*
 * Builds NHibernate restrictions and criteria helpers for task and agent queries. The task filters
 * compare stored dates against a single UTC "now" captured per call, using windows of one hour.
 * The Android helpers add an "OSFamily is not Android" restriction only when asked, and some of
 * them only when the root entity is AgentPoco. The alias helpers reduce lambdas to names through
 * GetBodyMemberName and forward them to NHibernate's CreateCriteria or CreateAlias. The group,
 * update and feature helpers build DetachedCriteria subqueries that project Ids and attach them
 * with Subqueries.PropertyIn, returning the criteria so calls can be chained.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Miletia.Common.Agent;
using Miletia.Common.Utils;
using Miletia.Dao.Mapping;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Impl;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using NHibernate.Type;
using System.Data;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Common;
using NHibernate.Multi;

namespace Miletia.Dao.Utils
{
    public static partial class QueryUtils
    {
        /// <summary>
        /// Returns one disjunction of seven state-and-date branches, and a task passes if any
        /// branch holds. Example with now at 12:00: a Waiting task scheduled at 12:30 passes, and a
        /// Success task scheduled at 11:00 with stop at 11:30 passes because 11:30 is after 11:00.
        /// </summary>
        public static ICriterion GetTasksLightRestrictions(Expression<Func<TaskViewPoco>> taskAlias)
        {
            // Captured once so every window below is measured from the same instant.
            var now = DateTime.UtcNow;

            var dateScheduledProjection = GetPropertyProjection<TaskViewPoco, DateTime>(taskAlias, x => x.DateScheduled);
            var dateStopProjection = GetPropertyProjection<TaskViewPoco, DateTime>(taskAlias, x => x.DateStop);
            var dateEndProjection = GetPropertyProjection<TaskViewPoco, DateTime>(taskAlias, x => x.DateEnd);

            var scheduledDates = Restrictions.Between(dateScheduledProjection, now, now.AddHours(1));
            var expiredDates = Restrictions.Between(dateStopProjection, now.AddHours(-1), now);
            // Scheduled at or before now and stopped strictly after one hour ago, so a stop at
            // exactly now minus one hour is excluded.
            var scheduledToNowDates = Restrictions.Conjunction().Add(Restrictions.Le(dateScheduledProjection, now)).Add(Restrictions.Gt(dateStopProjection, now.AddHours(-1)));
            var endDates = Restrictions.Between(dateEndProjection, now.AddHours(-1), now);
            var taskResponseStateProjection = GetPropertyProjection<TaskViewPoco, TaskPoco.TaskResponseState>(taskAlias, x => x.State);
            // Matches rows whose DateEnd equals DateTime.MinValue.
            var isDateEndNotNullRestriction = Restrictions.Eq(GetPropertyProjection<TaskViewPoco, DateTime>(taskAlias, x => x.DateEnd), DateTime.MinValue);
            var isReadyOrCancel = Restrictions.Disjunction().Add(Restrictions.Eq(taskResponseStateProjection, TaskPoco.TaskResponseState.Ready)).Add(Restrictions.Eq(taskResponseStateProjection, TaskPoco.TaskResponseState.CANCELED));
            // Despite its name, this accepts Progressing or Scheduled, not Waiting.
            var isWaitingOrProgressing = Restrictions.Disjunction().Add(Restrictions.Eq(taskResponseStateProjection, TaskPoco.TaskResponseState.Progressing)).Add(Restrictions.Eq(taskResponseStateProjection, TaskPoco.TaskResponseState.Scheduled));

            // Failure and Expired tasks pass with no date condition. None passes only if its stop
            // date fell in the last hour. Progressing or Scheduled passes when DateEnd equals
            // DateTime.MinValue or fell in the last hour.
            return Restrictions.Disjunction()
                .Add(Restrictions.And(scheduledDates, Restrictions.Eq(taskResponseStateProjection, TaskPoco.TaskResponseState.Waiting)))
                .Add(Restrictions.Eq(taskResponseStateProjection, TaskPoco.TaskResponseState.Failure))
                .Add(Restrictions.Eq(taskResponseStateProjection, TaskPoco.TaskResponseState.Expired))
                .Add(Restrictions.And(isReadyOrCancel, endDates))
                .Add(Restrictions.And(Restrictions.Eq(taskResponseStateProjection, TaskPoco.TaskResponseState.Success), scheduledToNowDates))
                .Add(Restrictions.And(isWaitingOrProgressing, Restrictions.Or(isDateEndNotNullRestriction, endDates)))
                .Add(Restrictions.And(Restrictions.Eq(taskResponseStateProjection, TaskPoco.TaskResponseState.None), expiredDates));
        }

        /// <summary>
        /// This method permit to eliminate all task but just the essential to exporting the task
        /// </summary>
        public static void KeepOnlyTasksLightExport<T>(IQueryOver<T, T> query)
        {
            // These null locals are only read inside lambdas, which NHibernate turns into alias
            // names, so the restrictions refer to an alias called task that the incoming query
            // must define.
            TaskPoco task = null;
            TaskAssignedPoco taskAssigned = null;

            var now = DateTime.UtcNow;

            // Both windows span from one hour before to one hour after now, a two-hour range,
            // unlike the one-sided windows in GetTasksLightRestrictions.
            var dateScheduledRestrictions = Restrictions.Between(Projections.Property(() => task.DateScheduled), now.AddHours(-1), now.AddHours(1));
            var dateEndscheduledRestrictions = Restrictions.Between(Projections.Property(() => task.DateEnd), now.AddHours(-1), now.AddHours(1));

            var dateRestriction = Restrictions.Or(dateScheduledRestrictions, dateEndscheduledRestrictions);

            var stateFailureRestriction = Restrictions.Eq(Projections.Property(() => task.State), TaskPoco.TaskResponseState.Failure);
            var stateExpiredRestriction = Restrictions.Eq(Projections.Property(() => task.State), TaskPoco.TaskResponseState.Expired);

            var stateProgressingRestriction = Restrictions.Eq(Projections.Property(() => task.State), TaskPoco.TaskResponseState.Progressing);
            var stateScheduledRestriction = Restrictions.Eq(Projections.Property(() => task.State), TaskPoco.TaskResponseState.Scheduled);
            var progressingOrScheduledRestriction = Restrictions.Or(stateProgressingRestriction, stateScheduledRestriction);
            // Correlated subquery: it left-joins the task's assigned agents, keeps the outer
            // task's Id and agents flagged Running or Waiting, and requires a count above zero,
            // meaning at least one such agent.
            var runningTaskAgentRestrictions = Restrictions.Gt(Projections.SubQuery(QueryOver.Of<TaskPoco>().Select(Projections.Count<TaskPoco>(t => t.AssignedAgents)).JoinAlias(t => t.AssignedAgents, () => taskAssigned, JoinType.LeftOuterJoin).Where(t => t.Id == task.Id).And(t => taskAssigned.Running || taskAssigned.Waiting)), 0);
            var and = Restrictions.And(progressingOrScheduledRestriction, runningTaskAgentRestrictions);

            var stateRestriction = Restrictions.Or(Restrictions.Or(stateFailureRestriction, stateExpiredRestriction), and);

            // Final filter: inside the date window, or Failure or Expired, or Progressing or
            // Scheduled with an active agent. The query is changed in place and nothing is
            // returned.
            query.Where(Restrictions.Or(dateRestriction, stateRestriction));
        }

        /// <summary>
        /// A criteria rooted on any entity other than AgentPoco is returned unchanged even when
        /// exclusion is requested, because the restriction names an AgentPoco property.
        /// </summary>
        public static ICriteria ApplyAndroidRestrictions(this ICriteria criteria, bool excludeAndroidAgents)
        {
            if (!excludeAndroidAgents || criteria.GetRootEntityTypeIfAvailable() != typeof(AgentPoco))
                return criteria;

            return criteria.Add(Restrictions.Not(Restrictions.Eq(Projections.Property<AgentPoco>(x => x.OSFamily), OSFamily.Android)));
        }

        /// <summary>
        /// Unlike the ICriteria overloads, there is no root-type check here, so the restriction is
        /// added whenever the flag is true.
        /// </summary>
        public static DetachedCriteria ApplyAndroidRestrictions<T>(this DetachedCriteria criteria, Expression<Func<T>> agentAlias, bool excludeAndroidAgents)
            where T : AgentGroupBasePoco
        {
            if (!excludeAndroidAgents)
                return criteria;

            return criteria.Add(Restrictions.Not(Restrictions.Eq(GetPropertyProjection<T, OSFamily>(agentAlias, x => x.OSFamily), OSFamily.Android)));
        }

        /// <summary>
        /// The root must be AgentPoco, yet the restriction is placed on the aliased T property.
        /// </summary>
        public static ICriteria ApplyAndroidRestrictions<T>(this ICriteria criteria, Expression<Func<T>> agentGroupAlias, bool excludeAndroidAgents)
            where T : AgentGroupBasePoco
        {
            if (!excludeAndroidAgents || criteria.GetRootEntityTypeIfAvailable() != typeof(AgentPoco))
                return criteria;

            return criteria.Add(Restrictions.Not(Restrictions.Eq(GetPropertyProjection<T, OSFamily>(agentGroupAlias, x => x.OSFamily), OSFamily.Android)));
        }

        /// <summary>
        /// The parameter's value is never read. The lambda only names the alias, so the query needs
        /// an alias of the same name.
        /// </summary>
        public static IQueryOver<T, T> ApplyAndroidRestrictions<T>(this IQueryOver<T, T> query, AgentGroupViewPoco AgentGroupView, bool excludeAndroidAgents)
        {
            if (!excludeAndroidAgents)
                return query;

            return query.And(Restrictions.Not(Restrictions.Eq(Projections.Property(() => AgentGroupView.OSFamily), OSFamily.Android)));
        }

        /// <summary>
        /// Same pattern as above, keyed on the agent alias name.
        /// </summary>
        public static IQueryOver<T, T> ApplyAndroidRestrictions<T>(this IQueryOver<T, T> query, AgentPoco agent, bool excludeAndroidAgents)
        {
            if (!excludeAndroidAgents)
                return query;

            return query.And(Restrictions.Not(Restrictions.Eq(Projections.Property(() => agent.OSFamily), OSFamily.Android)));
        }

        /// <summary>
        /// The null check guards the session. The alias string comes from the lambda's member name.
        /// </summary>
        public static ICriteria CreateCriteria<T>(this ISession criteria, Expression<Func<T>> alias) where T : class
        {
            if (criteria == null) throw new ArgumentNullException("criteria");

            return (criteria.CreateCriteria<T>(alias.GetBodyMemberName()) as ICriteria);
        }

        /// <summary>
        /// Produces the same result as CreateQuery, as a plain static method for building
        /// subqueries.
        /// </summary>
        public static DetachedCriteria CreateSubQuery<T>(Expression<Func<T>> alias) where T : class
        {
            return DetachedCriteria.For<T>(alias.GetBodyMemberName());
        }

        /// <summary>
        /// As an extension on the alias lambda, this allows chains such as CreateQuery(() =&gt;
        /// agentEntity) in GetCriteriaForGroups.
        /// </summary>
        public static DetachedCriteria CreateQuery<T>(this Expression<Func<T>> alias) where T : class
        {
            return DetachedCriteria.For<T>(alias.GetBodyMemberName());
        }

        /// <summary>
        /// Both lambdas are reduced to names with GetBodyMemberName, so the association path and
        /// the alias must resolve to mapped names.
        /// </summary>
        public static ICriteria CreateCriteria<T>(this ICriteria criteria, Expression<Func<T>> associationPath, Expression<Func<T>> alias) where T : class
        {
            if (criteria == null) throw new ArgumentNullException("criteria");

            return criteria.CreateCriteria(associationPath.GetBodyMemberName(), alias.GetBodyMemberName());
        }

        /// <summary>
        /// Overload for collection associations, typed as IList of T.
        /// </summary>
        public static ICriteria CreateCriteria<T>(this ICriteria criteria, Expression<Func<IList<T>>> associationPath, Expression<Func<T>> alias) where T : class
        {
            if (criteria == null) throw new ArgumentNullException("criteria");

            return criteria.CreateCriteria(associationPath.GetBodyMemberName(), alias.GetBodyMemberName());
        }

        /// <summary>
        /// Passes the join type through, for example to request a left outer join instead of
        /// NHibernate's default.
        /// </summary>
        public static ICriteria CreateCriteria<T>(this ICriteria criteria, Expression<Func<T>> associationPath, Expression<Func<T>> alias, JoinType joinType) where T : class
        {
            if (criteria == null) throw new ArgumentNullException("criteria");

            return criteria.CreateCriteria(associationPath.GetBodyMemberName(), alias.GetBodyMemberName(), joinType);
        }

        /// <summary>
        /// DetachedCriteria counterpart for single associations.
        /// </summary>
        public static DetachedCriteria CreateCriteria<T>(this DetachedCriteria criteria, Expression<Func<T>> associationPath, Expression<Func<T>> alias) where T : class
        {
            if (criteria == null) throw new ArgumentNullException("criteria");

            return criteria.CreateCriteria(associationPath.GetBodyMemberName(), alias.GetBodyMemberName());
        }

        /// <summary>
        /// DetachedCriteria counterpart for collection associations.
        /// </summary>
        public static DetachedCriteria CreateCriteria<T>(this DetachedCriteria criteria, Expression<Func<IList<T>>> associationPath, Expression<Func<T>> alias) where T : class
        {
            if (criteria == null) throw new ArgumentNullException("criteria");

            return criteria.CreateCriteria(associationPath.GetBodyMemberName(), alias.GetBodyMemberName());
        }

        /// <summary>
        /// DetachedCriteria counterpart that takes a join type.
        /// </summary>
        public static DetachedCriteria CreateCriteria<T>(this DetachedCriteria criteria, Expression<Func<T>> associationPath, Expression<Func<T>> alias, JoinType joinType) where T : class
        {
            if (criteria == null) throw new ArgumentNullException("criteria");

            return criteria.CreateCriteria(associationPath.GetBodyMemberName(), alias.GetBodyMemberName(), joinType);
        }

        /// <summary>
        /// CreateAlias joins the association under the alias without switching to a sub-criteria.
        /// </summary>
        public static ICriteria CreateAlias<T>(this ICriteria criteria, Expression<Func<T>> associationPath, Expression<Func<T>> alias) where T : class
        {
            if (criteria == null) throw new ArgumentNullException("criteria");

            return criteria.CreateAlias(associationPath.GetBodyMemberName(), alias.GetBodyMemberName());
        }

        /// <summary>
        /// Collection variant of the alias helper.
        /// </summary>
        public static ICriteria CreateAlias<T>(this ICriteria criteria, Expression<Func<IList<T>>> associationPath, Expression<Func<T>> alias) where T : class
        {
            if (criteria == null) throw new ArgumentNullException("criteria");

            return criteria.CreateAlias(associationPath.GetBodyMemberName(), alias.GetBodyMemberName());
        }

        /// <summary>
        /// The SQL projection ANDs AvailableFeatures with the feature value, and equality with that
        /// value means every requested bit is set. Example: feature 6 with AvailableFeatures 7
        /// gives 6 and matches, while 5 gives 4 and fails. Matching agent Ids are then tested
        /// against agentProperty, which defaults to "Id".
        /// </summary>
        public static ICriteria HasFeature(this ICriteria criteria, AgentFeatures feature, string agentProperty = null)
        {
            var hasFeatureProj = Projections.SqlProjection(
                        string.Format("({{alias}}.AvailableFeatures & {0}) as AgentFeature", (int)feature),
                        new[] { "AgentFeature" },
                        new IType[] { NHibernate.NHibernateUtil.Int32 });

            var subQuery = DetachedCriteria.For<AgentPoco>()
                .SetProjection(Projections.Property<AgentPoco>(x => x.Id))
                .Add(Restrictions.Eq(hasFeatureProj, (int)feature));

            return criteria.Add(Subqueries.PropertyIn(agentProperty ?? "Id", subQuery));
        }

        /// <summary>
        /// The path is only checked for null. NHibernate replaces {alias} with the alias of the
        /// criteria the restriction is added to.
        /// </summary>
        public static ICriterion HasFeature(Expression<Func<AgentPoco>> path, AgentFeatures feature)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            var availableFeaturesProperty = "{alias}.AvailableFeatures";
            // NONE cannot be tested by the bit mask, so it matches only agents whose
            // AvailableFeatures is 0.
            if (feature == AgentFeatures.NONE)
                return NHibernate.Criterion.Expression.Sql(string.Format("{0} = 0", availableFeaturesProperty));

            return Restrictions.Eq(Projections.SqlProjection(
                        string.Format("({0} & {1}) as AgentFeature", availableFeaturesProperty, (int)feature),
                        new[] { "AgentFeature" },
                        new IType[] { NHibernate.NHibernateUtil.Int32 }), (int)feature);
        }

        /// <summary>
        /// Subquery of enrolled agents in the given groups, projecting their Ids for use with
        /// PropertyIn.
        /// </summary>
        private static DetachedCriteria GetCriteriaForGroups(GroupManual[] groups, bool includeUnassigned)
        {
            /////////////////////////////////
            // BUILD SUBQUERY              //
            /////////////////////////////////
            AgentPoco agentEntity = null;
            return QueryUtils
                .CreateQuery(() => agentEntity)
                .ApplyAgentEnrolledRestriction(() => agentEntity)
                          .WithAgentInGroups(() => agentEntity, groups, includeUnassigned)
                          .SetProjection(Projections.Property(() => agentEntity.Id));
        }

        /// <summary>
        /// The subquery selects UpdatePoco Ids whose Identifier is among updateIds.
        /// </summary>
        public static ICriteria WithUpdateIn(this ICriteria criteria, Guid[] updateIds)
        {
            var subCriteria = DetachedCriteria.For<UpdatePoco>()
                .SetProjection(Projections.Property<UpdatePoco>(x => x.Id))
                .Add(QueryUtils.In<UpdatePoco, Guid>(x => x.Identifier, updateIds));

            // On a subcriteria, its own alias's Id is compared. Otherwise the root alias's Update
            // property is compared.
            var subcriteria = criteria as NHibernate.Impl.CriteriaImpl.Subcriteria;
            var updateProperty = subcriteria != null ?
                                                                        $"{subcriteria.Alias}.Id" :
                                                                        $"{criteria.Alias}.Update";

            return criteria.Add(Subqueries.PropertyIn(updateProperty, subCriteria));
        }

        /// <summary>
        /// Same choice of property as WithUpdateIn: a subcriteria's Id, or the root alias's Agent.
        /// </summary>
        public static ICriteria WithAgentInGroups(this ICriteria criteria, GroupManual[] groups, bool includeUnassigned)
        {
            var subCriteria = GetCriteriaForGroups(groups, includeUnassigned);

            var subcriteria = criteria as NHibernate.Impl.CriteriaImpl.Subcriteria;
            var agentProperty = subcriteria != null ?
                                                                        $"{subcriteria.Alias}.Id" :
                                                                        $"{criteria.Alias}.Agent";
            return criteria.Add(Subqueries.PropertyIn(agentProperty, subCriteria));
        }

        /// <summary>
        /// The caller supplies the property to test against the agent-Id subquery.
        /// </summary>
        public static DetachedCriteria WithAgentInGroups(this DetachedCriteria criteria, GroupManual[] groups, bool includeUnassigned, string agentProperty)
        {
            var subCriteria = GetCriteriaForGroups(groups, includeUnassigned);
            return criteria.Add(Subqueries.PropertyIn(agentProperty, subCriteria));
        }

        /// <summary>
        /// Adds a restriction that the property's value is among the given values.
        /// </summary>
        public static ICriteria WithPropertyIn<T, U>(this ICriteria criteria
            , Expression<Func<T, U>> property
            , U[] values)
        {

            // Rewrites the typed lambda into Func of T and object by boxing its body, so
            // value-type properties fit Projections.Property. For example, x => x.Id on a Guid
            // becomes x => (object)x.Id.
            var propertyProjection = Projections.Property<T>(System.Linq.Expressions.Expression.Lambda<Func<T, object>>(System.Linq.Expressions.Expression.Convert(property.Body, typeof(object)), property.Parameters));

            return criteria.Add(Restrictions.In(propertyProjection, values));
        }

        public static ICriteria WithAgentInGroups<T>(this ICriteria criteria, Expression<Func<T>> agentAlias, GroupManual[] groups, bool includeUnassigned)
        where T : AgentGroupBasePoco
        {
            // A null restriction leaves the criteria unchanged.
            var restrictions = GetAgentInGroupsRestriction(agentAlias, groups, includeUnassigned);
            if (restrictions != null)
                criteria.Add(restrictions);

            return criteria;
        }

        public static DetachedCriteria WithAgentInGroups<T>(this DetachedCriteria criteria, Expression<Func<T>> agentAlias, GroupManual[] groups, bool includeUnassigned)
        where T : AgentGroupBasePoco
        {
            // DetachedCriteria counterpart; a null restriction likewise adds nothing.
            var restrictions = GetAgentInGroupsRestriction(agentAlias, groups, includeUnassigned);
            if (restrictions != null)
                criteria.Add(restrictions);

            return criteria;
        }

        /// <summary>
        /// Delegates with an empty group array and includeUnassigned set to true.
        /// </summary>
        public static DetachedCriteria WithAgentInUnassignedGroup<T>(this DetachedCriteria criteria, Expression<Func<T>> agentAlias)
        where T : AgentGroupBasePoco
        {
            return WithAgentInGroups(criteria, agentAlias, new GroupManual[0], true);
        }
    }
}
