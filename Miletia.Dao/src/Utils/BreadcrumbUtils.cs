/*
 * Extension helpers that add group or device filters to NHibernate QueryOver queries over agents,
 * and build SQL projections that join an agent's seven group levels into one " > " breadcrumb
 * string. One family of overloads reads the group level columns of an AgentGroupBasePoco-derived
 * alias and looks up each group's name with a correlated subquery. Another works on an AgentPoco
 * query that must already join GroupManual aliases named groupLevel1 to groupLevel7, and reads the
 * names from those joins. Passing a group id starts the breadcrumb at that group and keeps only
 * the levels below it; null or 0 shows every filled level.
 */
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using NHibernate.Criterion;
using NHibernate;
using System;
using System.Linq.Expressions;

namespace Miletia.Dao.Utils
{
    internal static class BreadcrumbUtils
    {
        /// <summary>
        /// Adds at most one restriction to the query, in this order of precedence: group 0 keeps
        /// rows whose Group is null, any other group id keeps rows that have it at any of the seven
        /// levels, and otherwise a non-empty deviceIdentifier keeps that one agent. With group null
        /// and an empty Guid the query is left unfiltered. The lambda parameter c is unused; the
        /// condition is built from the AgentGroupView alias.
        /// </summary>
        internal static void AddSubQueryFilter<T>(this NHibernate.IQueryOver<T, T> query, AgentGroupViewPoco AgentGroupView, Guid deviceIdentifier, int? group = null)
        {
            if (group == 0)
            {
                query.And(c => AgentGroupView.Group == null);
            } 
            else if (group != null)
            {
                // A row matches when the group appears at any level, so selecting a parent group
                // also returns agents filed under its subgroups.
                query.And(c => AgentGroupView.GroupLevel1 == group || AgentGroupView.GroupLevel2 == group || AgentGroupView.GroupLevel3 == group || AgentGroupView.GroupLevel4 == group || AgentGroupView.GroupLevel5 == group || AgentGroupView.GroupLevel6 == group || AgentGroupView.GroupLevel7 == group);
            }
            else if (deviceIdentifier != Guid.Empty)
            {
                query.And(c => AgentGroupView.AgentIdentifier == deviceIdentifier);
            }           
        }

        /// <summary>
        /// Same precedence as the view overload, but for a query rooted on AgentPoco, where the
        /// group levels come from joined GroupManual rows.
        /// </summary>
        internal static void AddSubQueryFilter<T>(this NHibernate.IQueryOver<T, T> query, AgentPoco agent, Guid deviceIdentifier, int? group = null)
        {
            if (group == 0)
            {
                query.And(c => agent.Group == null);
            }
            else if (group != null)
            {
                // These nulls are only alias placeholders: QueryOver turns groupLevel1.Id and the
                // rest into references to aliases of those names. The query must therefore already
                // join GroupManual under groupLevel1 to groupLevel7.
                GroupManual groupLevel1 = null, groupLevel2 = null, groupLevel3 = null, groupLevel4 = null, groupLevel5 = null, groupLevel6 = null, groupLevel7 = null;

                query.And(c => groupLevel1.Id == group || groupLevel2.Id == group || groupLevel3.Id == group || groupLevel4.Id == group || groupLevel5.Id == group || groupLevel6.Id == group || groupLevel7.Id == group);
            }
            else if (deviceIdentifier != Guid.Empty)
            {
                query.And(c => agent.AgentIdentifier == deviceIdentifier);
            }
        }

        /// <summary>
        /// Builds one concat() projection of seven name/separator pairs from the level id
        /// projections. Level N's name is emitted only when hasLevelN holds, and a separator
        /// between N and N+1 only when both hold.
        /// </summary>
        private static IProjection BuildGroupHierarchy(
                int? group,
                IProjection groupLevel1, IProjection groupLevel2,
                IProjection groupLevel3, IProjection groupLevel4,
                IProjection groupLevel5, IProjection groupLevel6,
                IProjection groupLevel7,
                string separator = ">")
        {
            // With no group (null or 0), a level counts when its column is non-null. With a group,
            // level 1 counts only if it equals the group.
            var hasLevel1 = group == null || group == 0 ? Restrictions.IsNotNull(groupLevel1) : Restrictions.And(Restrictions.IsNotNull(groupLevel1), Restrictions.Eq(groupLevel1, group));
            // From level 2 on, a level counts when it is non-null and either the level above
            // counts or it equals the group. So once the group is found, every deeper non-null
            // level is kept. Example: levels 5, 8, 12 and group 8 gives level 1 false, level 2
            // true (equals 8), level 3 true (level 2 counts), and levels 4 to 7 false because they
            // are null. Each hasLevelN nests the previous one, so the SQL condition grows with
            // depth.
            var hasLevel2 = group == null || group == 0 ? Restrictions.IsNotNull(groupLevel2) : Restrictions.And(Restrictions.IsNotNull(groupLevel2), Restrictions.Or(hasLevel1, Restrictions.Eq(groupLevel2, group)));
            var hasLevel3 = group == null || group == 0 ? Restrictions.IsNotNull(groupLevel3) : Restrictions.And(Restrictions.IsNotNull(groupLevel3), Restrictions.Or(hasLevel2, Restrictions.Eq(groupLevel3, group)));
            var hasLevel4 = group == null || group == 0 ? Restrictions.IsNotNull(groupLevel4) : Restrictions.And(Restrictions.IsNotNull(groupLevel4), Restrictions.Or(hasLevel3, Restrictions.Eq(groupLevel4, group)));
            var hasLevel5 = group == null || group == 0 ? Restrictions.IsNotNull(groupLevel5) : Restrictions.And(Restrictions.IsNotNull(groupLevel5), Restrictions.Or(hasLevel4, Restrictions.Eq(groupLevel5, group)));
            var hasLevel6 = group == null || group == 0 ? Restrictions.IsNotNull(groupLevel6) : Restrictions.And(Restrictions.IsNotNull(groupLevel6), Restrictions.Or(hasLevel5, Restrictions.Eq(groupLevel6, group)));
            var hasLevel7 = group == null || group == 0 ? Restrictions.IsNotNull(groupLevel7) : Restrictions.And(Restrictions.IsNotNull(groupLevel7), Restrictions.Or(hasLevel6, Restrictions.Eq(groupLevel7, group)));

            // The empty string and the separator are cast to string so every concat argument has
            // the same type. The separator is padded with spaces, so ">" becomes " > ".
            var empty = Projections.Cast(NHibernateUtil.String, Projections.Constant(""));
            var separatorSubQuery = Projections.Cast(NHibernateUtil.String, Projections.Constant($" {separator} "));
            
            // Correlated subquery that returns the Name of the GroupManual whose Id equals this
            // level's column. It runs once per level, inside the outer row.
            var subQueryLevel1 = Projections.SubQuery(QueryOver.Of<GroupManual>().Select(x => x.Name).Where(Restrictions.EqProperty(Projections.Property<GroupManual>(x => x.Id), groupLevel1)));
            var subQueryLevel2 = Projections.SubQuery(QueryOver.Of<GroupManual>().Select(x => x.Name).Where(Restrictions.EqProperty(Projections.Property<GroupManual>(x => x.Id), groupLevel2)));
            var subQueryLevel3 = Projections.SubQuery(QueryOver.Of<GroupManual>().Select(x => x.Name).Where(Restrictions.EqProperty(Projections.Property<GroupManual>(x => x.Id), groupLevel3)));
            var subQueryLevel4 = Projections.SubQuery(QueryOver.Of<GroupManual>().Select(x => x.Name).Where(Restrictions.EqProperty(Projections.Property<GroupManual>(x => x.Id), groupLevel4)));
            var subQueryLevel5 = Projections.SubQuery(QueryOver.Of<GroupManual>().Select(x => x.Name).Where(Restrictions.EqProperty(Projections.Property<GroupManual>(x => x.Id), groupLevel5)));
            var subQueryLevel6 = Projections.SubQuery(QueryOver.Of<GroupManual>().Select(x => x.Name).Where(Restrictions.EqProperty(Projections.Property<GroupManual>(x => x.Id), groupLevel6)));
            var subQueryLevel7 = Projections.SubQuery(QueryOver.Of<GroupManual>().Select(x => x.Name).Where(Restrictions.EqProperty(Projections.Property<GroupManual>(x => x.Id), groupLevel7)));

            // Example with group null and only levels 1 and 2 filled: name1, " > ", name2, and
            // empty strings for the rest, so concat yields "name1 > name2".
            return Projections.SqlFunction("concat", NHibernateUtil.String,
                    Projections.Conditional(hasLevel1, Projections.Cast(NHibernateUtil.String, subQueryLevel1), empty),
                    Projections.Conditional(Restrictions.And(hasLevel1, hasLevel2), separatorSubQuery, empty),
                    Projections.Conditional(hasLevel2, Projections.Cast(NHibernateUtil.String, subQueryLevel2), empty),
                    Projections.Conditional(Restrictions.And(hasLevel2, hasLevel3), separatorSubQuery, empty),
                    Projections.Conditional(hasLevel3, Projections.Cast(NHibernateUtil.String, subQueryLevel3), empty),
                    Projections.Conditional(Restrictions.And(hasLevel3, hasLevel4), separatorSubQuery, empty),
                    Projections.Conditional(hasLevel4, Projections.Cast(NHibernateUtil.String, subQueryLevel4), empty),
                    Projections.Conditional(Restrictions.And(hasLevel4, hasLevel5), separatorSubQuery, empty),
                    Projections.Conditional(hasLevel5, Projections.Cast(NHibernateUtil.String, subQueryLevel5), empty),
                    Projections.Conditional(Restrictions.And(hasLevel5, hasLevel6), separatorSubQuery, empty),
                    Projections.Conditional(hasLevel6, Projections.Cast(NHibernateUtil.String, subQueryLevel6), empty),
                    Projections.Conditional(Restrictions.And(hasLevel6, hasLevel7), separatorSubQuery, empty),
                    Projections.Conditional(hasLevel7, Projections.Cast(NHibernateUtil.String, subQueryLevel7), empty)
                );
        }

        /// <summary>
        /// Reads the seven GroupLevel properties through the caller's alias and hands them to the
        /// shared builder, so names come from subqueries rather than joins. The alias must point to
        /// an entity of type T in the outer query.
        /// </summary>
        internal static IProjection BuildGroupHierarchy<T>(int? group, Expression<Func<T>> alias, string separator = ">") where T : AgentGroupBasePoco
        {
            return BuildGroupHierarchy(
                group,
                QueryUtils.GetPropertyProjection<T, int>(alias, x => x.GroupLevel1),
                QueryUtils.GetPropertyProjection<T, int>(alias, x => x.GroupLevel2),
                QueryUtils.GetPropertyProjection<T, int>(alias, x => x.GroupLevel3),
                QueryUtils.GetPropertyProjection<T, int>(alias, x => x.GroupLevel4),
                QueryUtils.GetPropertyProjection<T, int>(alias, x => x.GroupLevel5),
                QueryUtils.GetPropertyProjection<T, int>(alias, x => x.GroupLevel6),
                QueryUtils.GetPropertyProjection<T, int>(alias, x => x.GroupLevel7),
                separator
                );
        }
         
        /// <summary>
        /// Same breadcrumb rules as the shared builder, but names are read directly from the joined
        /// groupLevelN aliases instead of subqueries.
        /// </summary>
        internal static IProjection BuildGroupHierarchy(int? group, AgentPoco agent, string separator = ">")
        {
            // Placeholders resolved by QueryOver as alias names. The caller's query must have
            // joined GroupManual under exactly these aliases.
            GroupManual groupLevel1 = null, groupLevel2 = null, groupLevel3 = null, groupLevel4 = null, groupLevel5 = null, groupLevel6 = null, groupLevel7 = null;

            // Presence is tested on the agent's own level column, but the group match compares the
            // joined alias's Id. Both describe the same level only because the join links them.
            var hasLevel1 = group == null || group == 0 ? Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel1)) : Restrictions.And(Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel1)), Restrictions.Eq(Projections.Property(() => groupLevel1.Id), group));
            var hasLevel2 = group == null || group == 0 ? Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel2)) : Restrictions.And(Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel2)), Restrictions.Or(hasLevel1, Restrictions.Eq(Projections.Property(() => groupLevel2.Id), group)));
            var hasLevel3 = group == null || group == 0 ? Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel3)) : Restrictions.And(Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel3)), Restrictions.Or(hasLevel2, Restrictions.Eq(Projections.Property(() => groupLevel3.Id), group)));
            var hasLevel4 = group == null || group == 0 ? Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel4)) : Restrictions.And(Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel4)), Restrictions.Or(hasLevel3, Restrictions.Eq(Projections.Property(() => groupLevel4.Id), group)));
            var hasLevel5 = group == null || group == 0 ? Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel5)) : Restrictions.And(Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel5)), Restrictions.Or(hasLevel4, Restrictions.Eq(Projections.Property(() => groupLevel5.Id), group)));
            var hasLevel6 = group == null || group == 0 ? Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel6)) : Restrictions.And(Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel6)), Restrictions.Or(hasLevel5, Restrictions.Eq(Projections.Property(() => groupLevel6.Id), group)));
            var hasLevel7 = group == null || group == 0 ? Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel7)) : Restrictions.And(Restrictions.IsNotNull(Projections.Property(() => agent.GroupLevel7)), Restrictions.Or(hasLevel6, Restrictions.Eq(Projections.Property(() => groupLevel7.Id), group)));

            var empty = Projections.Cast(NHibernateUtil.String, Projections.Constant(""));
            var separatorSubQuery = Projections.Cast(NHibernateUtil.String, Projections.Constant($" {separator} "));


            // Concatenation order and separator rules match the subquery-based builder, so both
            // overloads render the same text for the same data.
            return Projections.SqlFunction("concat", NHibernateUtil.String,
                    //Level 1
                    Projections.Conditional(hasLevel1, Projections.Cast(NHibernateUtil.String, Projections.Property(() => groupLevel1.Name)), empty),
                    Projections.Conditional(Restrictions.And(hasLevel1, hasLevel2), separatorSubQuery, empty),
                    //Level 2
                    Projections.Conditional(hasLevel2, Projections.Cast(NHibernateUtil.String, Projections.Property(() => groupLevel2.Name)), empty),
                    Projections.Conditional(Restrictions.And(hasLevel2, hasLevel3), separatorSubQuery, empty),
                    //Level 3
                    Projections.Conditional(hasLevel3, Projections.Cast(NHibernateUtil.String, Projections.Property(() => groupLevel3.Name)), empty),
                    Projections.Conditional(Restrictions.And(hasLevel3, hasLevel4), separatorSubQuery, empty),
                    //Level 4
                    Projections.Conditional(hasLevel4, Projections.Cast(NHibernateUtil.String, Projections.Property(() => groupLevel4.Name)), empty),
                    Projections.Conditional(Restrictions.And(hasLevel4, hasLevel5), separatorSubQuery, empty),
                    //Level 5
                    Projections.Conditional(hasLevel5, Projections.Cast(NHibernateUtil.String, Projections.Property(() => groupLevel5.Name)), empty),
                    Projections.Conditional(Restrictions.And(hasLevel5, hasLevel6), separatorSubQuery, empty),
                    //Level 6
                    Projections.Conditional(hasLevel6, Projections.Cast(NHibernateUtil.String, Projections.Property(() => groupLevel6.Name)), empty),
                    Projections.Conditional(Restrictions.And(hasLevel6, hasLevel7), separatorSubQuery, empty),
                    //Level 7
                    Projections.Conditional(hasLevel7, Projections.Cast(NHibernateUtil.String, Projections.Property(() => groupLevel7.Name)), empty)
                );           
        }

        /// <summary>
        /// Returns a scalar subquery that gives the Name of the GroupManual whose Id equals the
        /// alias's Group property. A null Group matches no row.
        /// </summary>
        public static IProjection GetGroupNameSubQuery<T>(Expression<Func<T>> alias) where T : AgentGroupBasePoco
        {
            GroupManual groupManual = null;
            return Projections.SubQuery(QueryUtils.CreateSubQuery<GroupManual>(() => groupManual)
                .Add(Restrictions.EqProperty(Projections.Id(), QueryUtils.GetPropertyProjection<T, int?>(alias, (x => x.Group))))
                .SetProjection(Projections.Property(() => groupManual.Name))
            );
        }
    }
}
