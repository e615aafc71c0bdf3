/*
 * Reads device rows from the DeviceListViewPoco mapping through NHibernate QueryOver, inside the
 * DaoTransaction given to the constructor. Every query starts from InitQuery, which drops removed
 * rows and keeps Licence 0; the enrolled variants also require an Accepted enrollment state. Paged
 * overloads pass the built query, with filter, limit and sort, to the inherited FinalizeQuery,
 * which also fills the total count; unpaged overloads list the query directly. Group overloads
 * turn a manual group into an IsIn restriction over the groups returned by
 * DaoGroupManual.GetAllFromGroup, and turn filter groups into JsonFilter rules applied through
 * QueryUtils.QueryFromRequest. Helper DAOs come from a new DaoFactory on each call and share this
 * instance's transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Miletia.Dao.Utils;
using NHibernate;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Dao.Repository.Groups;
namespace Miletia.Dao.Repository.Common
{
    public class DaoDeviceListView : DaoBase<DeviceListViewPoco, int>
    {
        // Constructeurs
        public DaoDeviceListView(DaoTransaction transaction) : base(transaction) { }

        // Méthodes de l'enfant
        protected override IQueryOver<DeviceListViewPoco, DeviceListViewPoco> InitQuery()
        {
            // Null alias variable only gives the QueryOver lambda a root alias; it is never
            // assigned a row.
            DeviceListViewPoco deviceListViewPoco = null;
            // Base query shared by every public method except GetAllGroups, which repeats these
            // two conditions itself.
            var query = base.session.QueryOver<DeviceListViewPoco>(() => deviceListViewPoco)
                                            .WhereNot(a => a.Removed)
                                            .Where(a => a.Licence == 0);
            return query;
        }

        // Méthodes publiques
        public IList<DeviceListViewPoco> GetAllSelected(IEnumerable<Guid> agentIdentifiers, RequestLimit limit, out int count, string sidx = null, string sord = null, JsonFilter filter = null)
        {
            // The identifiers are cast to ICollection; a sequence that is not a collection (such
            // as a LINQ query) is copied to a list here.
            IQueryOver<DeviceListViewPoco, DeviceListViewPoco> query = InitQuery()
                                                                            .WhereRestrictionOn(a => a.AgentIdentifier).IsIn(agentIdentifiers as ICollection ?? agentIdentifiers.ToList());
            // FinalizeQuery applies the optional JSON filter, sort column and direction and the
            // page limit, and reports the row count through count.
            return FinalizeQuery(query, filter, out count, limit, sidx, sord);
        }
        public IList<DeviceListViewPoco> GetAllSelected(IEnumerable<Guid> agentIdentifiers)
        {
            IQueryOver<DeviceListViewPoco, DeviceListViewPoco> query = InitQuery()
                                                                            .WhereRestrictionOn(a => a.AgentIdentifier).IsIn(agentIdentifiers as ICollection ?? agentIdentifiers.ToList());
            // Unpaged variant: no filter, sort or count, all matching rows are loaded at once.
            return query.List();
        }
        public IList<DeviceListViewPoco> GetAllEnrolled(RequestLimit limit, out int count, string sidx = null, string sord = null, JsonFilter filter = null)
        {
            // Licence == 0 is already in InitQuery, so repeating it here changes nothing in the
            // result.
            IQueryOver<DeviceListViewPoco, DeviceListViewPoco> query = InitQuery().And(a => a.EnrollementState == EnrollementState.Accepted && a.Licence == 0);
            return FinalizeQuery(query, filter, out count, limit, sidx, sord);
        }
        public IList<DeviceListViewPoco> GetAllEnrolled()
        {
            IQueryOver<DeviceListViewPoco, DeviceListViewPoco> query = InitQuery().And(a => a.EnrollementState == EnrollementState.Accepted && a.Licence == 0);
            
            return query.List();
        }
        public IList<DeviceListViewPoco> GetAllEnrolled(IGroup group, RequestLimit limit, out int count, string sidx = null, string sord = null, JsonFilter filter = null)
        {
            // Empty list returned as is when a filter's auto group no longer exists; count is then
            // forced to 0.
            IList<DeviceListViewPoco> devices = new List<DeviceListViewPoco>(0);
            IQueryOver<DeviceListViewPoco, DeviceListViewPoco> query = InitQuery().And(a => a.EnrollementState == EnrollementState.Accepted && a.Licence == 0);

            if (group == null)
            {
                // A null group means devices not assigned to any group.
                query.And(a => a.Group == null);
            }
            else
            {
                if (group is GroupFilters)
                {
                    // Auto-group DAO created once for the whole loop, on the same transaction as
                    // this DAO.
                    DaoGroupAuto daoGroupAuto = new DaoFactory().CreateDaoGroupAuto(this.transaction);
                    GroupFilters groupFilters = group as GroupFilters;

                    foreach (GroupFilter groupFilter in groupFilters.Filters)
                    {
                        // group is reassigned to each filter's parent: the manual parent if there
                        // is one, else the root manual group from GetRootGroup. After the loop it
                        // holds the last filter's parent, so the GroupManual check further down
                        // restricts to that group's members.
                        group = groupFilter.Parent as GroupManual;
                        if (group == null)
                            group = daoGroupAuto.GetRootGroup((groupFilter.Parent as IGroupDynamic));

                        // The filter's property is reloaded from the stored auto group; if any
                        // stored group is missing the whole request yields nothing rather than a
                        // partly filtered list.
                        GroupAuto groupAuto = daoGroupAuto.Get(groupFilter.Id);
                        if (groupAuto != null)
                        {
                            groupFilter.Property = groupAuto.Property;
                            // Each filter is applied to the same query on its own, so all filters
                            // end up combined on one query; unlike the unpaged overload, the
                            // property keeps any Agent. prefix.
                            QueryUtils.QueryFromRequest(query, JsonFilter.GetJsonFilter(groupFilter));
                        }
                        else
                        {
                            count = 0;
                            return devices;
                        }
                    }
                }
                // Not an else-if: this and the next check also see the reassigned group. If
                // GetRootGroup gives null, group becomes null and no group restriction is added.
                if (group is GroupFilter)
                {
                    GroupFilter groupFilter = group as GroupFilter;
                    DaoGroupAuto daoGroupAuto = new DaoFactory().CreateDaoGroupAuto(this.transaction);
                    group = groupFilter.Parent as GroupManual;
                    if (group == null)
                        group = daoGroupAuto.GetRootGroup((groupFilter.Parent as IGroupDynamic));

                    QueryUtils.QueryFromRequest(query, JsonFilter.GetJsonFilter(groupFilter));
                }
                if (group is GroupManual)
                {
                    DaoGroupManual daoGroupManual = new DaoFactory().CreateDaoGroupManual(this.transaction);
                    // The result of GetAllFromGroup is cast to ICollection for IsIn.
                    query.AndRestrictionOn(a => a.Group).IsIn(daoGroupManual.GetAllFromGroup(group as GroupManual) as ICollection);                    
                }
            }
            return FinalizeQuery(query, filter, out count, limit, sidx, sord);
        }
        public IList<DeviceListViewPoco> GetAllEnrolled(IGroup group)
        {
            // Results are accumulated here because a filter group can run several separate queries
            // whose rows are appended one after another.
            var devices = new List<DeviceListViewPoco>(0);
            IQueryOver<DeviceListViewPoco, DeviceListViewPoco> query = InitQuery().And(a => a.EnrollementState == EnrollementState.Accepted && a.Licence == 0);

            if (group == null)
            {
                devices.AddRange(query.And(a => a.Group == null).List<DeviceListViewPoco>());
            }
            else
            {
                if (group is GroupFilters)
                {                    
                    DaoGroupAuto daoGroupAuto = new DaoFactory().CreateDaoGroupAuto(this.transaction);
                    GroupFilters groupFilters = group as GroupFilters;
                    JsonFilter jsonFilter = new JsonFilter();
                    // lastId starts at -5 and is replaced by the first filter's Id whenever there
                    // is at least one filter.
                    var lastId = -5;
                    if (groupFilters.Filters.Count > 0)
                        lastId = groupFilters.Filters.First().Id;

                    // Rules are gathered into jsonFilter in batches. Example with filter Ids 7, 9,
                    // 7: lastId is 7; the first 7 starts the batch, 9 is appended, the second 7
                    // matches lastId, so the batch {7, 9} is run and appended and a new batch
                    // starts with that 7; after the loop the batch {7} runs too. Rows found by
                    // both batches appear twice.
                    foreach (GroupFilter groupFilter in groupFilters.Filters)
                    {
                        group = groupFilter.Parent as GroupManual;
                        if (group == null)
                            group = daoGroupAuto.GetRootGroup((groupFilter.Parent as IGroupDynamic));

                        GroupAuto groupAuto = daoGroupAuto.Get(groupFilter.Id);
                        if (groupAuto != null)
                        {
                            // Auto group properties are stored with an Agent. prefix; it is
                            // stripped so the field names the view's column directly.
                            groupFilter.Property = groupAuto.Property.Replace("Agent.", "");
                            if (jsonFilter.rules.Count == 0)
                            {
                                jsonFilter.rules.Add(new JsonFilter.JsonValueFilter()
                                {
                                    field = groupFilter.Property,
                                    data = groupFilter.Value,
                                    op = "eq"
                                });
                            }
                            else
                            {
                                if (lastId == groupFilter.Id)
                                {
                                    CompleteQueryWithParentGroupFilter(group, jsonFilter, query, devices);
                                    // A fresh base query is needed because the previous one
                                    // already carries the earlier batch's rules and group
                                    // restriction.
                                    query = InitQuery().And(a => a.EnrollementState == EnrollementState.Accepted && a.Licence == 0);

                                    jsonFilter = new JsonFilter();
                                    jsonFilter.rules.Add(new JsonFilter.JsonValueFilter()
                                    {
                                        field = groupFilter.Property,
                                        data = groupFilter.Value,
                                        op = "eq"
                                    });
                                }
                                else
                                {
                                    jsonFilter.rules.Add(new JsonFilter.JsonValueFilter()
                                    {
                                        field = groupFilter.Property,
                                        data = groupFilter.Value,
                                        op = "eq"
                                    });
                                }
                            }
                        }
                        else
                        {
                            // A missing auto group stops processing, but rows from batches already
                            // run stay in the returned list.
                            return devices;
                        }
                    }

                    // Runs the last open batch, using the parent of the last filter as the group.
                    CompleteQueryWithParentGroupFilter(group, jsonFilter, query, devices);
                }
                else if (group is GroupFilter)
                {
                    GroupFilter groupFilter = group as GroupFilter;
                    DaoGroupAuto daoGroupAuto = new DaoFactory().CreateDaoGroupAuto(this.transaction);
                    group = groupFilter.Parent as GroupManual;
                    if (group == null)
                        group = daoGroupAuto.GetRootGroup((groupFilter.Parent as IGroupDynamic));

                    // A single filter is converted directly with GetJsonFilter and run as one
                    // query.
                    CompleteQueryWithParentGroupFilter(group, JsonFilter.GetJsonFilter(groupFilter), query, devices);
                }
                else if (group is GroupManual)
                {
                    DaoGroupManual daoGroupManual = new DaoFactory().CreateDaoGroupManual(this.transaction);
                    query.AndRestrictionOn(a => a.Group).IsIn(daoGroupManual.GetAllFromGroup(group as GroupManual) as ICollection);
                    devices.AddRange(query.List());
                }
            }
            return devices;
        }

        /// <summary>
        /// Sets groupOp to AND on the caller's filter object so all its rules must match, applies
        /// it to the query, restricts to the members of a manual group when given one, and appends
        /// the listed rows to result; any other group (including null) only gets the rules.
        /// </summary>
        private void CompleteQueryWithParentGroupFilter(IGroup group, JsonFilter filters, IQueryOver<DeviceListViewPoco, DeviceListViewPoco> query, List<DeviceListViewPoco> result)
        {
            filters.groupOp = "AND";
            
            if (group is GroupManual)
            {
                DaoGroupManual daoGroupManual = new DaoFactory().CreateDaoGroupManual(this.transaction);

                QueryUtils.QueryFromRequest(query, filters);
                query.AndRestrictionOn(a => a.Group).IsIn(daoGroupManual.GetAllFromGroup(group as GroupManual) as ICollection);
                result.AddRange(query.List());
            }
            else
            {
                QueryUtils.QueryFromRequest(query, filters);
                result.AddRange(query.List());
            }
        }

        /// <summary>
        /// Counts enrolled devices for a group. Manual groups restrict to their member groups; auto
        /// groups restrict to the members of their root group when one is found. Any other group
        /// type adds no group restriction.
        /// </summary>
        public int CountForGroup(IGroup group, JsonFilter filter = null)
        {
            IQueryOver<DeviceListViewPoco, DeviceListViewPoco> query = InitQuery().And(a => a.EnrollementState == EnrollementState.Accepted && a.Licence == 0);

            if (group == null)
            {
                // Where here adds one more condition to the same query, just like And.
                query.Where(a => a.Group == null);
            }
            else
            {
                if (group is GroupManual)
                {
                    DaoGroupManual daoGroupManual = new DaoFactory().CreateDaoGroupManual(this.transaction);
                    query.AndRestrictionOn(a => a.Group).IsIn(daoGroupManual.GetAllFromGroup(group as GroupManual) as ICollection);
                }
                else if (group is GroupAuto)
                {
                    DaoGroupAuto daoGroupAuto = new DaoFactory().CreateDaoGroupAuto(this.transaction);
                    GroupManual rootGroup = daoGroupAuto.GetRootGroup(group as IGroupDynamic);

                    if (rootGroup != null)
                    {
                        DaoGroupManual daoGroupManual = new DaoFactory().CreateDaoGroupManual(this.transaction);
                        // On recupère les groups membres du groups rootgroup
                        query.AndRestrictionOn(a => a.Group).IsIn(daoGroupManual.GetAllFromGroup(rootGroup) as ICollection);
                    }

                    // The optional filter is only applied for auto groups; it is ignored for null
                    // and manual groups.
                    if (filter != null)
                    {
                        QueryUtils.QueryFromRequest(query, filter);
                    }
                }
            }

            return query.CountDistinct();
        }
        /// <summary>
        /// Discovered devices include every enrollment state; only the InitQuery conditions apply.
        /// </summary>
        public IList<DeviceListViewPoco> GetAllDiscovered(RequestLimit limit, out int count, string sidx = null, string sord = null, JsonFilter filter = null)
        {
            IQueryOver<DeviceListViewPoco, DeviceListViewPoco> query = InitQuery();
            return FinalizeQuery(query, filter, out count, limit, sidx, sord);
        }
        public IList<int> GetAllGroups() 
        {
            DeviceListViewPoco deviceListViewPoco = null;

            // Built without InitQuery because it needs an extra Group != null condition and a
            // projection instead of entities.
            IQueryOver<DeviceListViewPoco, DeviceListViewPoco> query = base.session.QueryOver<DeviceListViewPoco>(() => deviceListViewPoco)
                                          .WhereNot(a => a.Removed)
                                          .Where(a => a.Licence == 0 && a.EnrollementState == EnrollementState.Accepted && a.Group != null);

            // One Id per matching device row, with no distinct, so the same group Id can occur
            // several times.
            return query.Select(a => a.Group.Id).List<int>();
        }
    }
}
