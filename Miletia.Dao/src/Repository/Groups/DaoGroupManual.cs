/*
 * Reads and shapes group data through an NHibernate session inherited from DaoBase, covering
 * manual groups and their Active Directory subclass. Listing and paging queries leave out the
 * group named ROOT_GROUP, and a user's scope is built by expanding each granted group into itself
 * plus its descendants. The GetGroupsGranted overloads and their helpers reduce a set of granted
 * groups to its topmost members by walking Parent links in memory. GetGroupSettings climbs the
 * same Parent chain to find the nearest settings row, and it may save a default row. GetGroup,
 * GetRootChildren and GetChildrenGroups project groups into GroupModel objects, with child and
 * agent counts computed by correlated subqueries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FluentNHibernate.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Miletia.Dao.Exceptions;
using Miletia.Dao.Grids;
using Miletia.Dao.Models.Groups;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using Group = Miletia.Manager.Common.Domain.Groups.Group;
using Restrictions = NHibernate.Criterion.Restrictions;
using Miletia.Common.Utils;

namespace Miletia.Dao.Repository.Groups
{
    /// <summary>
    /// Class to access data of type <see cref="GroupManual"/>
    /// </summary>
    public class DaoGroupManual : DaoBase<GroupManual, int>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DaoGroupManual(DaoTransaction transaction) : base(transaction)
        {
        }
        /// <summary>
        /// Returns groups with no parent, leaving out the root group, ordered by Position. Active
        /// Directory groups are filtered out unless includeActiveDirectory is true.
        /// </summary>
        public IList<GroupManual> GetAllRootGroups(bool includeActiveDirectory = false)
        {
            GroupManual entityAlias = null;
            DetachedCriteria query = QueryUtils.CreateQuery<GroupManual>(() => entityAlias)
                .Add(Restrictions.IsNull(Projections.Property(() => entityAlias.Parent)))
                .Add(Restrictions.Not(Restrictions.Eq(Projections.Property(() => entityAlias.Name), GroupManual.ROOT_GROUP)))
                .AddOrder(Order.Asc(Projections.Property(() => entityAlias.Position)));
            if (!includeActiveDirectory)
            {
                // "class" is NHibernate's special property for the mapped subclass discriminator,
                // so this compares each row's concrete type rather than a column value.
                query.Add(Restrictions.Not(Restrictions.Eq("class", typeof(GroupActiveDirectory))));
            }
            return QueryUtils.List<GroupManual>(query, () => entityAlias, session);
        }
        /// <summary>
        /// Builds a SQL CASE expression that yields GroupType.AllGroups for Active Directory rows
        /// and GroupType.Static for all others. The values are cast to int so AliasToBean can
        /// assign them to GroupModel.Type. It is used by GetChildrenCriteria, and GetGroup builds
        /// the same expression inline.
        /// </summary>
        private IProjection GroupTypeProjection
        {
            get { return Projections.Conditional(Restrictions.Eq("class", typeof(GroupActiveDirectory)), Projections.Constant((int)GroupType.AllGroups), Projections.Constant((int)GroupType.Static)); }
        }
        public IList<GroupManual> GetAll()
        {
            return session.QueryOver<GroupManual>().Where(x => x.Name != GroupManual.ROOT_GROUP).List();
        }

        /// <summary>
        /// Pages the non-root groups ordered by Id, and reports the unpaged total through
        /// totalCount.
        /// </summary>
        public IList<GroupManual> GetAllPaged(int page, int pageSize, out int totalCount)
        {
            var queryOver = session
            .QueryOver<GroupManual>()
            .Where(x => x.Name != GroupManual.ROOT_GROUP);
            // The count is taken before Skip and Take are applied, so totalCount is the full
            // number of non-root groups rather than the size of one page.
            totalCount = queryOver.RowCount();
            queryOver.OrderBy(g => g.Id).Asc();
            // A pageSize of zero or less turns paging off, and every non-root group is returned.
            if (pageSize > 0)
            {
                if (page <= 0)
                    page = 1;
                // The 1L forces long arithmetic so that page times pageSize cannot overflow int.
                // For example, page 3 with pageSize 20 gives 40; if totalCount is 35, an empty
                // list is returned.
                long startPage = (page - 1L) * pageSize;
                if (startPage >= totalCount || startPage > int.MaxValue)
                    return new List<GroupManual>();
                // Skip only accepts an int, and the check above ensures startPage fits. The result
                // is cast back to the two-parameter interface the variable is declared with.
                queryOver = (IQueryOver<GroupManual, GroupManual>)queryOver.Skip((int)startPage).Take(pageSize);
            }
            return queryOver.List();
        }

        /// <summary>
        /// Loads every group through the base GetAll and removes Active Directory instances in
        /// memory, not in SQL.
        /// </summary>
        public IList<GroupManual> GetAllGroupsWithoutAdGroups()
        {
            return base.GetAll().Where(x => !(x is GroupActiveDirectory)).ToList();
        }

        /// <summary>
        /// Calls the paged overload with a default RequestLimit and discards the count.
        /// </summary>
        public IList<GroupManual> GetAllAdRootGroups()
        {
            int count;
            return GetAllAdRootGroups(new RequestLimit(), out count).ToList();
        }
        /// <summary>
        /// Queries Active Directory groups without a parent, ordered by Position, and sets count to
        /// the total before any limit is applied.
        /// </summary>
        public IList<GroupManual> GetAllAdRootGroups(RequestLimit limit, out int count)
        {
            var query = session
            .QueryOver<GroupActiveDirectory>()
            .Where(g => g.Parent == null)
            .OrderBy(g => g.Position).Asc();

            count = query.RowCount();
            if (count > 0)
            {
                // Skip and Take are applied only when the limit value is above
                // RequestLimit.MinimumValue; otherwise the query is left unbounded in that
                // direction.
                if (limit.StartResult > RequestLimit.MinimumValue)
                {
                    query.Skip(limit.StartResult);
                }
                if (limit.NumberResults > RequestLimit.MinimumValue)
                {
                    query.Take(limit.NumberResults);
                }
            }

            // The results are typed as the base GroupManual so callers can handle them alongside
            // manual groups.
            return query.List<GroupManual>();
        }

        /// <summary>
        /// Returns null to mean unrestricted (a super admin, or a user with all-group rights) and
        /// an empty array when nothing is granted. Otherwise it returns the ids of every granted
        /// group and all of its descendants. The ids are not deduplicated, so a granted group
        /// nested under another granted group yields its ids twice.
        /// </summary>
        public int[] GetUserScope(UserPoco user, bool ldapGroup = false)
        {
            if (ManagerCommon.IsSuperAdmin(user) || ManagerCommon.hasAllGroupRights(user))
            {
                return null;
            }
            if (user.GroupsGranted == null || user.GroupsGranted.Count == 0)
            {
                return Array.Empty<int>();
            }

            var groupsGranted = user.GroupsGranted.SelectMany(x => this.GetAllFromGroup(x, user));

            if (ldapGroup)
            {
                // The Active Directory filter runs after expansion, so it keeps AD descendants
                // even when they sit under a manual granted group.
                groupsGranted = groupsGranted.Where(x => x is GroupActiveDirectory);
            }

            return groupsGranted.Select(x => x.Id).ToArray();
        }

       
        /// <summary>
        /// Expands a group into a flat list. For the root group with a user, it returns all
        /// non-root groups if the user has all-group rights, or else the recursive expansion of
        /// each group the user was granted. For the root group without a user, it returns all
        /// non-root groups. Any other group yields the result of its GetGroupAndAllChildren.
        /// </summary>
        public List<GroupManual> GetAllFromGroup(GroupManual group, UserPoco user = null)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }
            ICollection<GroupManual> groupsRetrieved = new List<GroupManual>();
            if (user != null && group.Name == GroupManual.ROOT_GROUP)
            {
                groupsRetrieved = ManagerCommon.hasAllGroupRights(user)
                ? GetAll()
                : user.GroupsGranted.SelectMany(x => this.GetAllFromGroup(x, user)).ToArray();
            }
            else if (group.Name == GroupManual.ROOT_GROUP)
            {
                groupsRetrieved = GetAll();
            }
            else
            {
                groupsRetrieved = group.GetGroupAndAllChildren();
            }
            return groupsRetrieved.ToList();
        }

        #region pipe/linear functions

        public IList<GroupManual> GetAllAdGroup()
        {
            return session.QueryOver<GroupActiveDirectory>().List<GroupManual>();
        }

        /// <summary>
        /// Group names are matched exactly, and the result is a list because more than one group
        /// may share a name.
        /// </summary>
        public IList<GroupManual> GetAllByName(string groupName)
        {
            return session
            .QueryOver<GroupManual>()
            .Where(g => g.Name == groupName)
            .List();
        }

        public GroupManual GetRootGroup()
        {
            // SingleOrDefault returns null when no root row exists, and NHibernate throws if more
            // than one row matches.
            return session.QueryOver<GroupManual>().Where(group => group.Name == GroupManual.ROOT_GROUP).SingleOrDefault();
        }

        /// <summary>
        /// Removes from groupsGranted each descendant of groupGranted that the list already holds.
        /// The walk descends only through children that are themselves in the list, and Childs is
        /// first narrowed to GroupManual instances.
        /// </summary>
        private void RemoveChilds(GroupManual groupGranted, IList<GroupManual> groupsGranted)
        {
            foreach (GroupManual child in groupGranted.Childs.Where(x => x is GroupManual).Cast<GroupManual>())
            {
                if (groupsGranted.Contains(child))
                {
                    RemoveChilds(child, groupsGranted);
                    groupsGranted.Remove(child);
                }
            }
        }

        /// <summary>
        /// Adds a group only when none of its ancestors is already in groupsGranted or in
        /// groupsGrantedDeleted, and then strips its descendants from the list; otherwise the group
        /// is recorded as discarded. For example, with A as B's parent, input [B, A] first adds B,
        /// then adds A and removes B. Input [A, B] adds A and sends B to the discarded list. Either
        /// order ends with [A]. A null group, which is what an unknown id produces, is ignored.
        /// </summary>
        void KeepJustParent(IList<GroupManual> groupsGranted, GroupManual groupGranted, List<GroupManual> groupsGrantedDeleted)
        {
            //Get parents of currently checked group
            List<Group> groupGrantedParents = new List<Group>();
            if (groupGranted != null)
            {
                // The ancestors are collected nearest first. Only membership is tested, so the
                // order does not matter here.
                FillGroupListWithGroupParents(groupGrantedParents, groupGranted);
                if (!groupsGranted.Any(x => groupGrantedParents.Contains(x)) && !groupsGrantedDeleted.Any(x => groupGrantedParents.Contains(x)))
                {
                    //in order to avoid double keep ssi one if the father children of the other in the bd 
                    groupsGranted.Add(groupGranted);
                    RemoveChilds(groupGranted, groupsGranted);
                }
                else
                {
                    groupsGrantedDeleted.Add(groupGranted);
                }
            }
        }

        
        /// <summary>
        /// Resolves each id string through Get and merges the result into the caller's
        /// groupsGranted, which is appended to and not cleared. Strings that do not parse as int
        /// are skipped.
        /// </summary>
        public virtual void GetGroupsGranted(string[] array, IList<GroupManual> groupsGranted)
        {
            List<GroupManual> groupsGrantedDeleted = new List<GroupManual>();

            foreach (string sId in array)
            {
                int Id;

                if (int.TryParse(sId, out Id))
                {
                    GroupManual groupGranted = this.Get(Id);

                    // root is granted
                    if (groupGranted?.Name == GroupManual.ROOT_GROUP)
                    {
                        groupsGranted.Add(groupGranted);
                        // Once the root group is found it is added and the loop stops. Ids after
                        // it are never looked up, while groups added before it remain in the list.
                        break;
                    }


                    KeepJustParent(groupsGranted, groupGranted, groupsGrantedDeleted);
                   
                }
            }
        }

        
        /// <summary>
        /// Works like the string overload, but takes already parsed ids.
        /// </summary>
        public virtual void GetGroupsGranted(int[] array, IList<GroupManual> groupsGranted)
        {
            List<GroupManual> groupsGrantedDeleted = new List<GroupManual>();

            foreach (int id in array)
            {
                GroupManual groupGranted = this.Get(id);

                // root is granted
                if (groupGranted?.Name == GroupManual.ROOT_GROUP)
                {
                    groupsGranted.Add(groupGranted);
                    break;
                }

                KeepJustParent(groupsGranted, groupGranted, groupsGrantedDeleted);
            }
        }
        

        /// <summary>
        /// Works like the id overloads, but takes entities directly and does no database lookup, so
        /// each element must be non-null for the Name check.
        /// </summary>
        public void GetGroupsGranted(IList<GroupManual> groupManuals, IList<GroupManual> groupsGranted)
        {
            List<GroupManual> groupsGrantedDeleted = new List<GroupManual>();

            foreach (GroupManual manual in groupManuals)
            {
                // root is granted
                if (manual.Name == GroupManual.ROOT_GROUP)
                {
                    groupsGranted.Add(manual);
                    break;
                }
                
                KeepJustParent(groupsGranted, manual, groupsGrantedDeleted);
            }
        }

        /**
          * receive a group from db with attributes to null (lazy init) 
          * add the group in a list
          * loop on all group dad till it root is intclude in the list because last group parent dont have one
          */
        public void FillGroupListWithGroupParents(List<Group> groups, GroupManual group)
        {
            if (group.Parent != null)
            {
                Group parent = group.Parent;
                groups.Add(parent);
                FillGroupListWithGroupParents(groups, parent as GroupManual);
            }
        }

        /// <summary>
        /// Walks up from the group, adding each ancestor, until it reaches one contained in list;
        /// that ancestor is included and the start group is never added. For example, with C under
        /// B under A and list [B], the result is [B]. With an empty list the walk reaches the top,
        /// giving [B, A], and the root group is then appended.
        /// </summary>
        public List<Group> GetAllParentsWithinScope(GroupManual group, IList<GroupManual> list)
        {
            var allParentsWithinUserScope = new List<Group>();
            GroupManual parentGroup = null;
            if (group != null)
            {
                parentGroup = group;
                // The loop tests the current group before moving up. If the starting group is
                // itself in list, nothing is added.
                while ((parentGroup.Parent != null) && (list.Count == 0 || !list.Contains(parentGroup)))
                {
                    parentGroup = parentGroup.Parent;
                    allParentsWithinUserScope.Add(parentGroup);
                }

                // parent group can be empty if user.GroupGranted was overiden with groups from teamviewer
                parentGroup = list.SingleOrDefault(x => x.Name == GroupManual.ROOT_GROUP);
                // This overwrites the lookup above: the root group is fetched and appended only
                // when list is empty, and in every other case nothing is appended.
                parentGroup = parentGroup == null && list.Count() == 0 ? GetRootGroup() : null;
                
                if(parentGroup != null)
                {
                    allParentsWithinUserScope.Add(parentGroup);
                }
            }

            return allParentsWithinUserScope;
        }

        #endregion

        public IList<GroupManual> GetGroups(int[] scope)
        {
            GroupManual groupManual = null;
            return QueryUtils.WhereIn(session.QueryOver<GroupManual>(() => groupManual), () => groupManual.Id, scope)
                .List();
        }


        /// <summary>
        /// Uses the same paging rules as GetAllPaged, but over the groups whose ids are in scope.
        /// </summary>
        public IList<GroupManual> GetGroupsPaged(int[] scope, int page, int pageSize, out int totalCount)
        {
            GroupManual groupManual = null;
            var queryOver = QueryUtils.WhereIn(session.QueryOver<GroupManual>(() => groupManual), () => groupManual.Id, scope);
            totalCount = queryOver.RowCount();
            queryOver.OrderBy(() => groupManual.Id).Asc();
            if (pageSize > 0)
            {
                if (page <= 0)
                    page = 1;
                long startPage = (page - 1L) * pageSize;
                if (startPage >= totalCount || startPage > int.MaxValue)
                    return new List<GroupManual>();
                queryOver = (IQueryOver<GroupManual, GroupManual>)queryOver.Skip((int)startPage).Take(pageSize);
            }

            return queryOver.List();
        }

        /// <summary>
        /// Maps each group id to its name. GroupBy with FirstOrDefault keeps one name per id, so a
        /// repeated id cannot make ToDictionary throw.
        /// </summary>
        public Dictionary<int, string> GetAllIdsAndNames()
        {
            return session.QueryOver<GroupManual>()
                .Select(x => x.Id, x => x.Name)
                .List<object[]>()
                .GroupBy(x => (int)x[0], x => (string)x[1])
                .ToDictionary(grp => grp.Key, grp => grp.FirstOrDefault());
        }

        /// <summary>
        /// Finds the settings of type T that apply to a group. A null group first looks for a row
        /// with no group attached. A real group collects its ancestor chain and takes the nearest
        /// group in that chain that has a settings row. When nothing matches, the root group's
        /// Settings collection is used, and failing that a new default row is created and saved.
        /// </summary>
        public T GetGroupSettings<T>(GroupManual group) where T : GroupSettingsPoco, new()
        {
            T groupSettings = null;
            if (group == null)
            {
                groupSettings = session.QueryOver<T>().Where(x => x.Group == null).List().SingleOrDefault();

                //If no settings defined for group all_group (Default config)
                if (groupSettings == null)
                {
                    //Get group ALL for get default config
                    group = GetRootGroup();
                    // This falls back to the root group's Settings collection. Cast<T> requires
                    // its elements to be of type T, and SingleOrDefault expects at most one
                    // non-null entry.
                    groupSettings = group.Settings.Cast<T>().SingleOrDefault(x => x != null);
                }
            }
            else
            {
                IList<T> groupsSettings;
                List<GroupManual> groupList = new List<GroupManual>();
                groupList.Add(group);

                GroupManual parentGroup = group.Parent;

                while (parentGroup != null)
                {
                    // Inserting at index 0 orders the list from the top-level ancestor down to the
                    // group itself; for example, C under B under A gives [A, B, C].
                    groupList.Insert(0, parentGroup);
                    parentGroup = parentGroup.Parent;
                }

                int[] groupIds = groupList.Select(x => x.Id).Distinct().ToArray();

                // A single query fetches the settings rows attached to any group in the chain,
                // instead of one query per ancestor.
                groupsSettings = session.QueryOver<T>().WhereIn(x => x.Group, groupIds).List();

                if (groupsSettings.Count > 0)
                {
                    // LastOrDefault picks the deepest group in the chain that has settings. With
                    // chain [A, B, C] and rows for A and B, B's settings are returned.
                    groupSettings = groupList.Select(g => groupsSettings.SingleOrDefault(s => s.Group == g) as T).LastOrDefault(g => g != null);
                }

                //If no settings defined for group (cascading)
                else if (group.Name != GroupManual.ROOT_GROUP)
                {
                    //Get group ALL for get default config
                    group = GetRootGroup();
                    var settings = group.Settings;
                    if (settings != null)
                    {
                        groupSettings = settings.Cast<T>().SingleOrDefault(x => x != null);
                    }
                }
            }

            //If no configuration found, add default config
            if (groupSettings == null)
            {
                groupSettings = new T();
                // The default settings are attached to the root group, so they act as the global
                // default from then on.
                groupSettings.Group = GetRootGroup();

                // A read-only transaction cannot persist the new row, so the save goes through a
                // separately created DaoContext.
                if (transaction.IsReadOnly)
                {
                    using (var transaction = DaoContext.Create())
                    {
                        transaction.Transaction.Session.Save(groupSettings);
                    }
                }
                else
                {
                    transaction.Session.Save(groupSettings);
                }
            }
            return groupSettings;
        }

        /// <summary>
        /// Builds a synthetic GroupModel with Id 0 for agents that belong to no group. Access is
        /// checked by passing a null group, and Count is the number of enrolled agents in the
        /// user's scope that sit in the unassigned group.
        /// </summary>
        public GroupModel GetUnassignedGroup(UserPoco user)
        {
            if (!ManagerCommon.CanAccessToGroup(user, null))
            {
                string error = string.Format(Localization.Instance["Breadcrumb_UnassignedNotAllowed"], user.Login);
                logger.Error(error);
                throw new UnauthorizedGroupException();
            }
            AgentEnrolledViewPoco entityAlias = null;
            int count = QueryUtils.ApplyUserScope(
                QueryUtils.ApplyAgentEnrolledRestriction(
                    QueryUtils.CreateQuery<AgentEnrolledViewPoco>(() => entityAlias), () => entityAlias), () => entityAlias, user)
                .WithAgentInUnassignedGroup(() => entityAlias)
                .SetProjection(Projections.RowCount())
                .GetExecutableCriteria(session)
                .UniqueResult<int>();

            return new GroupModel
            {
                Id = 0,
                Name = Localization.Instance["GroupsController_Unassigned"],
                Type = GroupType.Unassigned,
                Count = count
            };
        }

        /// <summary>
        /// Returns a GroupModel for one group with its agent count. A null group means the
        /// unassigned group. The access check is skipped for the root group and whenever
        /// useAllGroups is true.
        /// </summary>
        public GroupModel GetGroup(UserPoco user, GroupManual group, bool useAllGroups = false)
        {
            // check if the user is allowed to se this group and get all informations about it
            // Unassigned group has no group
            if (group == null)
            {
                return GetUnassignedGroup(user);
            }

            if (!group.IsRootGroup && !useAllGroups && !ManagerCommon.CanAccessToGroup(user, group))
            {
                string error = string.Format(Localization.Instance["Breadcrumb_GroupNotAllowed"], user.Login, group.Id);
                logger.Error(error);
                throw new UnauthorizedGroupException();
            }

            // These null variables are never dereferenced; NHibernate reads the lambdas that
            // mention them only as expression trees, to get alias and property names.
            GroupModel model = null;
            GroupManual entityAlias = null;
            AgentEnrolledViewPoco subEntityAlias = null;

            // This subquery counts the enrolled agents in the user's scope. For the root group it
            // stays unrestricted, so it counts every agent in scope.
            var includeAgentCounts = QueryUtils.ApplyUserScope(
                QueryUtils.ApplyAgentEnrolledRestriction(
                    QueryUtils.CreateQuery<AgentEnrolledViewPoco>(() => subEntityAlias), () => subEntityAlias), () => subEntityAlias, user)
                .SetProjection(Projections.RowCount());

            if (!group.IsRootGroup)
            {
                // For a non-root group, the count is tied to the outer row by entityAlias, which
                // makes it a correlated subquery evaluated per group.
                includeAgentCounts.WithAgentInGroups(() => subEntityAlias, () => entityAlias);
            }

            IProjection entityTypeProjection = Projections.Conditional(Restrictions.Eq("class", typeof(GroupActiveDirectory)), Projections.Constant((int)GroupType.AllGroups), Projections.Constant((int)GroupType.Static));

            GroupModel result = QueryUtils.CreateQuery<GroupManual>(() => entityAlias)
                .Add(Restrictions.Eq(Projections.Property(() => entityAlias.Id), group.Id))
                .SetProjection(
                    Projections.ProjectionList()
                        .Add(Projections.Property(() => entityAlias.Id).WithAlias(() => model.Id))
                        .Add(Projections.Property(() => entityAlias.Name).WithAlias(() => model.Name))
                        .Add(entityTypeProjection.WithAlias(() => model.Type))
                        .Add(Projections.SubQuery(includeAgentCounts).WithAlias(() => model.Count))
                )
                .SetResultTransformer(Transformers.AliasToBean<GroupModel>())
                .GetExecutableCriteria(session)
                .UniqueResult<GroupModel>();

            // Non-root groups keep the name and type stored in the database. The root group is
            // relabelled below with a localized name and a type based on useAllGroups.
            if (!group.IsRootGroup)
            {
                return result;
            }

            // we are on the root group, rename it depending of GroupAll value
            if(useAllGroups)
            {
                result.Name = Localization.Instance["GroupsController_all_groups"];
                result.Type = GroupType.AllGroups;
            }
            else
            {
                result.Name = Localization.Instance["GroupsController_all_devices"];
                result.Type = GroupType.AllDevices;
            }
            
            return result;
        }

        /// <summary>
        /// Builds a correlated subquery that counts distinct enrolled agent identifiers whose
        /// GroupLevel1 to GroupLevel7 column equals the outer group's Id. An agent therefore counts
        /// toward each group on its path: one with GroupLevel1 = A and GroupLevel2 = B counts for
        /// both A and B.
        /// </summary>
        private IProjection GetAgentCountProjection(Expression<Func<GroupManual>> alias)
        {
            AgentPoco agentEntity = null;

            Junction levelDisjunction = Restrictions.Disjunction()
                .Add(Restrictions.EqProperty(Projections.Property(() => agentEntity.GroupLevel1), QueryUtils.GetPropertyProjection(alias, x => x.Id)))
                .Add(Restrictions.EqProperty(Projections.Property(() => agentEntity.GroupLevel2), QueryUtils.GetPropertyProjection(alias, x => x.Id)))
                .Add(Restrictions.EqProperty(Projections.Property(() => agentEntity.GroupLevel3), QueryUtils.GetPropertyProjection(alias, x => x.Id)))
                .Add(Restrictions.EqProperty(Projections.Property(() => agentEntity.GroupLevel4), QueryUtils.GetPropertyProjection(alias, x => x.Id)))
                .Add(Restrictions.EqProperty(Projections.Property(() => agentEntity.GroupLevel5), QueryUtils.GetPropertyProjection(alias, x => x.Id)))
                .Add(Restrictions.EqProperty(Projections.Property(() => agentEntity.GroupLevel6), QueryUtils.GetPropertyProjection(alias, x => x.Id)))
                .Add(Restrictions.EqProperty(Projections.Property(() => agentEntity.GroupLevel7), QueryUtils.GetPropertyProjection(alias, x => x.Id)))
                ;
            IProjection agentCountProjection =
                Projections.SubQuery(
                    QueryUtils.CreateSubQuery<AgentPoco>(() => agentEntity)
                        .ApplyAgentEnrolledRestriction(() => agentEntity)
                        .Add(levelDisjunction)
                        .SetProjection(Projections.Count(Projections.Distinct(Projections.Property(() => agentEntity.AgentIdentifier))))
                );
            return agentCountProjection;
        }

        /// <summary>
        /// Builds an unexecuted projection query over non-root groups, ordered by Position, that
        /// fills Id, Name, Type and Size. Size is the number of distinct direct children, and
        /// Count, the agent total, is added only when includeAgentCount is true. Callers add their
        /// own parent or scope restriction before listing the results.
        /// </summary>
        private DetachedCriteria GetChildrenCriteria(
            Expression<Func<GroupManual>> entityAlias,
            bool includeAgentCount = true)
        {
            GroupModel model = null;
            GroupManual childEntity = null;
            GroupManual childParent = null;
            // The inner query joins each candidate child to its Parent under the childParent
            // alias, and counts the children whose parent Id equals the outer group's Id.
            DetachedCriteria includeChildCount = QueryUtils.CreateCriteria<GroupManual>(
                QueryUtils.CreateSubQuery<GroupManual>(() => childEntity),
                () => childEntity.Parent,
                () => childParent
            )
                .Add(Restrictions.EqProperty(
                    Projections.Property(() => childParent.Id),
                    QueryUtils.GetPropertyProjection(entityAlias, x => x.Id)))
                .SetProjection(
                    Projections.Count(Projections.Distinct(Projections.Property(() => childEntity.Id))));

            var projectionList = Projections.ProjectionList()
                .Add(QueryUtils.GetPropertyProjection(entityAlias, x => x.Id)
                    .WithAlias(() => model.Id))
                .Add(QueryUtils.GetPropertyProjection(entityAlias, x => x.Name)
                    .WithAlias(() => model.Name))
                .Add(GroupTypeProjection
                    .WithAlias(() => model.Type))
                .Add(Projections.SubQuery(includeChildCount)
                    .WithAlias(() => model.Size));
            if (includeAgentCount)
            {
                IProjection agentCountProjection = GetAgentCountProjection(entityAlias);
                projectionList.Add(agentCountProjection
                    .WithAlias(() => model.Count));
            }

            // The query
            return QueryUtils.CreateQuery(entityAlias)
                    .Add(Restrictions.Not(Restrictions.Eq(
                        QueryUtils.GetPropertyProjection(entityAlias, x => x.Name),
                        GroupManual.ROOT_GROUP)))
                    .SetProjection(
                       projectionList
                    )
                    .AddOrder(Order.Asc(
                        QueryUtils.GetPropertyProjection(entityAlias, x => x.Position)))
                .SetResultTransformer(Transformers.AliasToBean<GroupModel>())
                ;
        }
        /// <summary>
        /// With no scope, this lists the top-level groups, meaning those with no parent. With a
        /// scope, it lists the groups whose ids are in scope at any depth. The root group is
        /// excluded by GetChildrenCriteria either way.
        /// </summary>
        public IList<GroupModel> GetRootChildren(int[] scope = null, bool includeAgentCount = true)
        {
            GroupManual entityAlias = null;
            DetachedCriteria childCriteria = GetChildrenCriteria(() => entityAlias, includeAgentCount);

            ICriterion criterion;
            if (scope == null)
            {
                criterion = Restrictions.IsNull(Projections.Property(() => entityAlias.Parent));
            }
            else
            {
                criterion = QueryUtils.In(Projections.Property(() => entityAlias.Id), scope);
            }

            return QueryUtils.List<GroupManual, GroupModel>(
                childCriteria.Add(criterion),
                () => entityAlias, session);
        }
        /// <summary>
        /// Joins each group to its Parent alias to keep only the direct children of parentGroup,
        /// optionally narrowed further to the ids in scope.
        /// </summary>
        public IList<GroupModel> GetChildrenGroups(int parentGroup, int[] scope = null, bool includeAgentCount = true)
        {
            GroupManual entityAlias = null;
            GroupManual parentGroupAlias = null;
            DetachedCriteria childCriteria = QueryUtils.CreateCriteria<GroupManual>(
                    GetChildrenCriteria(() => entityAlias, includeAgentCount),
                    () => entityAlias.Parent,
                    () => parentGroupAlias
                ).Add(Restrictions.Eq(Projections.Property(() => parentGroupAlias.Id), parentGroup));
            if (scope != null)
            {
                childCriteria.Add(QueryUtils.In(Projections.Property(() => entityAlias.Id), scope));
            }

            return QueryUtils.List<GroupManual, GroupModel>(
                childCriteria,
                () => entityAlias, session);
        }

        public virtual bool Exists(int groupId)
        {
            // True only when exactly one row has this id.
            return session.QueryOver<GroupManual>().Where(x => x.Id == groupId).RowCount() == 1;
        }

        /// <summary>
        /// Returns the group only if it has no parent and is not the root group, and null
        /// otherwise.
        /// </summary>
        public GroupManual GetTopLevelGroup(int groupId)
        {
            GroupManual groupManual = null;
            return QueryUtils.CreateCriteria<GroupManual>(session, () => groupManual)
                .Add(Restrictions.IsNull(Projections.Property(() => groupManual.Parent)))
                .Add(Restrictions.Not(Restrictions.Eq(
                        Projections.Property(() => groupManual.Name), GroupManual.ROOT_GROUP)))
                .Add(Restrictions.Eq(
                        Projections.Property(() => groupManual.Id), groupId))
                .UniqueResult<GroupManual>();
        }
        /// <summary>
        /// True when no top-level, non-root group already uses this name; groups nested deeper are
        /// not checked.
        /// </summary>
        public bool CanCreateTopLevelGroupWithName(string groupName)
        {
            GroupManual groupManual = null;
            return QueryUtils.CreateCriteria<GroupManual>(session, () => groupManual)
                .Add(Restrictions.IsNull(Projections.Property(() => groupManual.Parent)))
                .Add(Restrictions.Not(Restrictions.Eq(
                        Projections.Property(() => groupManual.Name), GroupManual.ROOT_GROUP)))
                .Add(Restrictions.Eq(
                        Projections.Property(() => groupManual.Name), groupName))
                .SetProjection(
                    Projections.RowCount()
                )
                .UniqueResult<int>() == 0;
        }

        /// <summary>
        /// Returns the ids of a group and its descendants, or an empty list for an unknown id.
        /// Unlike the entity overload, it does not treat the root group specially.
        /// </summary>
        public IList<int> GetAllFromGroup(int groupId)
        {
            GroupManual groupManual = Get(groupId);

            if (groupManual != null)
            {
                var manuals = groupManual.GetGroupAndAllChildren();

                return manuals.Select(x => x.Id).ToList();
            }

            return new List<int>();
        }

        /// <summary>
        /// Returns non-Active Directory groups whose Level is null, ordered by their Parent
        /// reference in descending order.
        /// </summary>
        public IList<GroupManual> GetAllManualWithoutLevel()
        {
            GroupManual entityAlias = null;
            var query = QueryUtils.CreateQuery<GroupManual>(() => entityAlias)
                .Add(Restrictions.IsNull(Projections.Property(() => entityAlias.Level)))
                .Add(Restrictions.Not(Restrictions.Eq("class", typeof(GroupActiveDirectory))))
                .AddOrder(Order.Desc(Projections.Property(() => entityAlias.Parent)));
            return QueryUtils.List(query, () => entityAlias, session);
        }
    }
}
