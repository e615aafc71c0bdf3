/*
 * Counts and lists agent records through NHibernate by enrollment state, group, user scope and
 * client filters, returning entities, database ids or agent identifiers. Many methods start from
 * InitQuery or a raw session.QueryOver, add restrictions through QueryUtils helpers, and finish
 * with RowCount, List or FinalizeQuery. Group filtering uses group DAOs created on the same
 * transaction: a manual group is expanded into the groups GetAllFromGroup returns, while a filter
 * group runs a second query for agent identifiers that then narrows the main query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using JsonFilter = Miletia.Manager.Common.Domain.WebManager.JsonFilter;

namespace Miletia.Dao.Repository.Common
{
    public partial class DaoAgent : DaoBase<AgentPoco, int>
    {
        public IList<AgentPoco> GetAllSelected(IEnumerable<Guid> agentIdentifiers, RequestLimit limit, out int count, string sidx = null, string sord = null, JsonFilter filters = null)
        {
            // ToArray is called on agentIdentifiers, so it must not be null; an empty sequence is
            // handed to QueryUtils.WhereIn as an empty array.
            IQueryOver<AgentPoco, AgentPoco> query = QueryUtils.WhereIn(InitQuery(), x => x.AgentIdentifier, agentIdentifiers.ToArray());

            // FinalizeQuery applies the client filters, sort and paging and sets count.
            return FinalizeQuery(query, filters, out count, limit, sidx, sord);
        }

        public int CountAllEnrolledEnable()
        {
            // Adds the valid enrollment state on top of whatever InitQuery already restricts.
            return InitQuery().And(a => a.EnrollementState == EnrollementState.Valide)
                .RowCount();
        }

        public int CountAllEnrolledEnableWithManager()
        {
            // Same state check as CountAllEnrolledEnable, but built on InitGroupCounterQuery
            // instead of InitQuery.
            return InitGroupCounterQuery().And(a => a.EnrollementState == EnrollementState.Valide)
                .RowCount();
        }


        public int CountAllEnable()
        {
            // No enrollment check here, so agents in any enrollment state that pass InitQuery are
            // counted.
            return InitQuery()
                .RowCount();
        }

        public int CountUnassignedGroup(bool excludeAndroidAgents)
        {
            AgentPoco agentPoco = null;

            // Keeps agents that are not removed, unlicensed, validly enrolled and without a group,
            // then lets ApplyAndroidRestrictions act on excludeAndroidAgents. Counting distinct
            // identifiers makes an agent count once even if joins repeat its row.
            return QueryUtils.ApplyAndroidRestrictions(QueryUtils.CreateCriteria(session, () => agentPoco)
                .Add(Restrictions.Eq(Projections.Property(() => agentPoco.Removed), false))
                .Add(Restrictions.Eq(Projections.Property(() => agentPoco.Licence), LicenseType.Unlicenced))
                .Add(Restrictions.Eq(Projections.Property(() => agentPoco.EnrollementState), EnrollementState.Valide))
                .Add(Restrictions.IsNull(Projections.Property(() => agentPoco.Group))), excludeAndroidAgents)
                .SetProjection(Projections.CountDistinct(() => agentPoco.AgentIdentifier))
                .SetMaxResults(1)
                .UniqueResult<int>();
        }

        public IEnumerable<AgentPoco> GetAll(IGroup group, RequestLimit limit, out int count)
        {
            // A null group keeps only agents without a group; a manual group keeps agents whose
            // group is among those GetAllFromGroup returns; any other group type adds no group
            // filter.
            IQueryOver<AgentPoco, AgentPoco> query = InitQuery();

            // assign group filter
            if (group == null)
            {
                query.And(a => a.Group == null);
            }
            else if (group is GroupManual)
            {
                var daoGroup = DaoFactory.CreateDaoGroupManual(transaction);
                query.WhereIn(x => x.Group, daoGroup.GetAllFromGroup(group as GroupManual));
            }

            // Null filters means only paging and the count come from FinalizeQuery.
            return FinalizeQuery(query, null, out count, limit);
        }

        public IList<AgentPoco> GetAllAndRemoved(IGroup group)
        {
            IList<AgentPoco> list = null;
            // Built from session.QueryOver rather than InitQuery, so the base restrictions
            // InitQuery adds are not applied here.
            IQueryOver<AgentPoco, AgentPoco> query = session.QueryOver<AgentPoco>();

            // assign group filter
            if (group == null)
            {
                query.Where(a => a.Group == null);
            }
            else if (group is GroupManual)
            {
                var groupManual = group as GroupManual;
                // An agent matches when the manual group is its direct group or any of its seven
                // level group references.
                query.Where(a =>
                    a.Group == groupManual ||
                    a.GroupLevel1 == groupManual ||
                    a.GroupLevel2 == groupManual ||
                    a.GroupLevel3 == groupManual ||
                    a.GroupLevel4 == groupManual ||
                    a.GroupLevel5 == groupManual ||
                    a.GroupLevel6 == groupManual ||
                    a.GroupLevel7 == groupManual);
            }

            // If listing throws, the exception is swallowed and the method returns null instead of
            // a list.
            try
            {
                list = query.List();
            }
            catch (Exception)
            {
            }

            return list;
        }

        public ICollection<int> GetUnassignedEnrolled(UserPoco user)
        {
            IQueryOver<AgentPoco, AgentPoco> query = QueryUtils.AddAgentEnrolledRestriction(session.QueryOver<AgentPoco>().Select(x => x.Id));

            // A null user, or one who is neither super admin nor HasUnassigned, gets no unassigned
            // restriction and sees every enrolled agent id.
            if (user != null)
            {
                if (ManagerCommon.IsSuperAdmin(user) || user.HasUnassigned)
                {
                    QueryUtils.AddUnassignedRestriction(query);
                }
            }

            return query.List<int>();
        }

        public ICollection<Guid> GetUnassignedEnrolledAgentIdentifiers(UserPoco user)
        {
            // Same rule as GetUnassignedEnrolled, but selects agent identifiers instead of ids.
            IQueryOver<AgentPoco, AgentPoco> query = QueryUtils.AddAgentEnrolledRestriction(session.QueryOver<AgentPoco>().Select(x => x.AgentIdentifier));

            if (user != null)
            {
                if (ManagerCommon.IsSuperAdmin(user) || user.HasUnassigned)
                {
                    QueryUtils.AddUnassignedRestriction(query);
                }
            }

            return query.List<Guid>();
        }

        public int CountAllEnrolled(UserPoco user)
        {
            AgentEnrolledViewPoco alias = null;
            // Read the nesting inside out: create the view query on the alias, restrict to
            // enrolled agents, apply the user's scope, then count against the session.
            return QueryUtils.RowCount(QueryUtils.ApplyUserScope(QueryUtils.ApplyAgentEnrolledRestriction(QueryUtils.CreateQuery<AgentEnrolledViewPoco>(() => alias), () => alias), () => alias, user), session);
        }

        public ICollection<int> GetAllEnrolled(UserPoco user, ICollection<int> scope)
        {
            AgentPoco alias = null;
            // Enrolled agent ids, narrowed by the user and scope through AddScopeRestriction.
            return QueryUtils
                .AddScopeRestriction(QueryUtils.AddAgentEnrolledRestriction(session.QueryOver<AgentPoco>(() => alias).Select(Projections.Property(() => alias.Id))), () => alias, user, scope)
                .List<int>();
        }

        public ICollection<Guid> GetAllEnrolledAgentIdentifiers(UserPoco user, ICollection<int> scope)
        {
            AgentPoco alias = null;
            return QueryUtils
                .AddScopeRestriction(QueryUtils.AddAgentEnrolledRestriction(session.QueryOver<AgentPoco>(() => alias).Select(Projections.Property(() => alias.AgentIdentifier))), () => alias, user, scope)
                .List<Guid>();
        }

        public IList<int> GetAllEnrolled(UserPoco user, ICollection<int> scope, IGroup group)
        {
            var daoGroupManual = DaoFactory.CreateDaoGroupManual(transaction);

            AgentPoco alias = null;
            // Base query: ids of enrolled agents within the user's scope; the group branches below
            // add further restrictions.
            IQueryOver<AgentPoco, AgentPoco> query = QueryUtils.AddScopeRestriction(QueryUtils.AddAgentEnrolledRestriction(
                session.QueryOver<AgentPoco>(() => alias).Select(Projections.Property(() => alias.Id))), () => alias, user, scope);

            if (group is GroupFilters)
            {
                var groupFilter = (GroupFilters)group;

                // A filter group with no filters leaves the base query without any group
                // restriction.
                if (groupFilter.Filters.Count > 0)
                {
                    IList<Guid> listId = null;
                    var daoGroup = DaoFactory.CreateDaoGroupAuto(transaction);

                    GroupManual root = null;
                    var jsonGroupFilter = new JsonFilter();
                    foreach (GroupFilter filter in groupFilter.Filters)
                    {
                        // The root is the filter's parent when it is a manual group, otherwise it
                        // is looked up through GetRootGroup; only the first filter's root is kept.
                        GroupManual selectedRoot = (filter as GroupDynamic).Parent as GroupManual ?? daoGroup.GetRootGroup((filter as GroupDynamic).Parent as IGroupDynamic);

                        if (root == null)
                            root = selectedRoot;

                        // Filters no longer found by the auto-group DAO are skipped; each
                        // remaining one becomes an equality rule on its property and value.
                        if (daoGroup.Get(filter.Id) != null)
                        {
                            //add filters to request group
                            var jsonValueFilter = new JsonFilter.JsonValueFilter
                            {
                                field = filter.Property,
                                data = filter.Value,
                                op = "eq",
                                isGroupFilter = true
                            };
                            jsonGroupFilter.rules.Add(jsonValueFilter);
                        }
                    }

                    GroupManual groupManual = null;

                    // Second query: identifiers of enrolled agents matching all the rules, joined
                    // on their direct group so the group id can be restricted.
                    IQueryOver<AgentPoco, AgentPoco> nquery = QueryUtils
                        .AddAgentEnrolledRestriction(session.QueryOver<AgentPoco>()
                            .Select(x => x.AgentIdentifier))
                        .QueryFromRequest<AgentPoco, AgentPoco>(jsonGroupFilter)
                        .JoinAlias(x => x.Group, () => groupManual);

                    // Restricts the direct group to the scope ids, and below to the root's groups.
                    if (scope != null)
                    {
                        nquery.WhereIn(() => groupManual.Id, scope);
                    }

                    if (root != null)
                    {
                        var submanualgroups = daoGroupManual.GetAllFromGroup(root);
                        nquery.WhereIn(() => groupManual.Id, submanualgroups.Select(x => x.Id).ToArray());
                    }

                    listId = nquery.List<Guid>();

                    // The identifiers found narrow the main id query, tying the filter match back
                    // to the scoped base query.
                    if (listId != null)
                    {
                        query.WhereIn(x => x.AgentIdentifier, listId);
                    }
                }
            }
            else if (group is GroupManual)
            {
                // For a manual group, agents are kept only when their direct group is one that
                // GetAllFromGroup returns for it.
                System.Collections.Generic.IList<GroupManual> submanualgroups = daoGroupManual.GetAllFromGroup(group as GroupManual);

                GroupManual groupManual = null;
                // groupManual is joined on the agent's direct group and restricted to the sub groups.
                query.JoinAlias(x => x.Group, () => groupManual);
                QueryUtils.WhereIn(query, () => groupManual.Id, submanualgroups.Select(x => x.Id).ToArray());
            }

            
            return query.List<int>() ;

        }

        public IList<AgentPoco> GetAllEnrolled()
        {
            // Returns full entities for every enrolled agent, with no paging or user scope.
            return QueryUtils.AddAgentEnrolledRestriction(session.QueryOver<AgentPoco>()).List();
        }

        public virtual IList<Guid> GetAllGuid()
        {
            int count;
            // A default RequestLimit is passed and the total count is discarded.
            return GetAllGuid(new RequestLimit(), out count);
        }

        public IList<Guid> GetAllGuid(RequestLimit limit, out int count)
        {
            IQueryOver<AgentPoco, AgentPoco> query = InitQuery().And(a => a.EnrollementState == EnrollementState.Valide);

            query.Select(a => a.AgentIdentifier);

            // The count is taken before Skip and Take, so it is the total number of matching
            // agents, not the page size.
            count = query.RowCount();

            // Paging is applied only above RequestLimit.MinimumValue; for example StartResult 20
            // and NumberResults 10 return rows 21 to 30 while count stays the total.
            if (limit.StartResult > RequestLimit.MinimumValue)
            {
                query.Skip(limit.StartResult);
            }

            if (limit.NumberResults > RequestLimit.MinimumValue)
            {
                query.Take(limit.NumberResults);
            }
            return query.List<Guid>();
        }
    }
}
