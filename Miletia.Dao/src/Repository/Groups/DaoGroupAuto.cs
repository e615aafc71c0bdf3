/*
 * Queries automatic groups through the inherited session. It looks them up by parent and property,
 * lists root or child groups page by page filtered by enabled root entities, and walks parents up
 * to the nearest manual group. GetAvailablesValues builds a RequestPoco that counts enrolled,
 * non-removed agents per distinct value of the group's property. It narrows that request by filter
 * rules and by the level of the group's manual ancestor, then runs it through a request DAO made
 * on the same transaction. Any request build error becomes an ArgumentException.
 */
using Miletia.Manager.Common.Models.WebService;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Dao.Repository.WebService;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Repository.Groups
{
    public class DaoGroupAuto : DaoBase<GroupAuto, Int32 >
    {
        public DaoGroupAuto(DaoTransaction transaction)
            : base(transaction)
        { }

        public GroupAuto Get(Group parentGroup, String property)
        {
            var query = session.QueryOver<GroupAuto>();
            query.Where(g => g.Parent == parentGroup && g.Property == property);
            return query.SingleOrDefault();
        }

        /// <summary>
        /// Convenience overload that uses a default RequestLimit and throws away the total count.
        /// </summary>
        public IList<GroupAuto> GetAllGroups(bool isRoot, IEnumerable<string> enabledEntities = null)
        {
            int count;
            return this.GetAllGroups(isRoot, new RequestLimit(), out count, enabledEntities);
        }

        /// <summary>
        /// count receives the number of all matching groups before paging, and the returned list
        /// holds only the requested page. A null enabledEntities applies no entity filter. A list
        /// keeps groups that have no RootEntity or whose RootEntity is in it.
        /// </summary>
        public IList<GroupAuto> GetAllGroups(bool isRoot, RequestLimit limit, out Int32 count, IEnumerable<string> enabledEntities)
        {
            var query = session.QueryOver<GroupAuto>();
            if (isRoot)
            {
                query.Where(g => g.Parent == null);
            }
            else
            {
                query.Where(g => g.Parent != null);
            }

            if (enabledEntities != null)
            {
                query.Where(x =>
                    x.RootEntity == null ||
                    x.RootEntity.IsIn(enabledEntities.ToList()));
            }

            // RowCount runs before Skip and Take, so count ignores paging. With zero matches the
            // list query is not run and an empty list is returned.
            count = query.RowCount();

            IList<GroupAuto> groups;
            if (count > 0)
            {
                // Values at or below MinimumValue leave that paging step off. For example,
                // StartResult 20 with NumberResults 10 returns the 21st to 30th groups.
                if (limit.StartResult > RequestLimit.MinimumValue)
                {
                    query.Skip(limit.StartResult);
                }
                
                if (limit.NumberResults > RequestLimit.MinimumValue)
                {
                    query.Take(limit.NumberResults);
                }

                groups = query.List();
            }
            else
            {
                groups = new List<GroupAuto>(0);
            }
            
            return groups;
        }

        /// <summary>
        /// Recurses up the parents and returns the first GroupManual found. It returns null when
        /// group is null or has no parent. A parent that is neither manual nor auto becomes null
        /// through the cast, so the recursion ends with null.
        /// </summary>
        public GroupManual GetRootGroup(IGroupDynamic @group)
        {
            GroupManual rootGroup = null;

            if (group != null && group.Parent != null)
            {
                if (group.Parent is GroupManual)
                {
                    rootGroup = group.Parent as GroupManual;
                }
                else
                {
                    rootGroup = GetRootGroup(group.Parent as GroupAuto);
                }
            }

            return rootGroup;
        }

        public IList<object> GetAvailablesValues(GroupAuto group, JsonFilter filter, RequestLimit limit = null)
        {
            var request = new RequestPoco();

            // Entity falls back to "Agent" when the group has no root entity. The count
            // projection, grouped by the group's property, gives one agent count per distinct
            // value.
            request = new RequestPoco() { Entity = group.RootEntity ?? "Agent" };
            request.Projections = new List<ProjectionPoco> { new ProjectionPoco { Field = "count(Agent.AgentIdentifier)" } };
            request.Groups = new List<GroupByPoco> { new GroupByPoco { Field = group.Property } };

            // These fixed criteria count only agents that are enrolled and not removed, and
            // exclude the one agent identifier given literally.
            RequestUtils.AddCriterion(request, new CriterionPoco { Field = "Agent.EnrollementState", Operator = (int)CriterionOperator.Equals, Value = "Enrolled" });
            RequestUtils.AddCriterion(request, new CriterionPoco { Field = "Agent.Removed", Operator = (int)CriterionOperator.Equals, Value = "false" });
            RequestUtils.AddCriterion(request, new CriterionPoco { Field = "Agent.AgentIdentifier", Operator = (int)CriterionOperator.Equals, Inverse = true, Value = "ffffffff-ffff-ffff-ffff-ffffffffffff" });

            if (filter != null)
            {
                // Each rule becomes an equality test of its field against its data, and all rules
                // are added to the request together.
                foreach (JsonFilter.JsonValueFilter rule in filter.rules)
                {
                    RequestUtils.AddCriterion(request, new CriterionPoco { Field = rule.field, Operator = (int)CriterionOperator.Equals, Value = rule.data});
                }
            }

            // Climbs through GroupAuto parents until it reaches a GroupManual or null.
            var parent = group as Group;
            while (parent != null && !(parent is GroupManual))
            {
                if (parent is GroupAuto)
                {
                    parent = (parent as GroupAuto).Parent;
                }
            }

            // level counts the manual group and each manual ancestor above it. For example, a
            // manual group whose parent is a top-level manual group gives level 2, so the
            // criterion becomes Agent.GroupLevel2.Id equal to that group's id.
            int level = 0;
            var parentManual = parent as GroupManual;
            while (parentManual != null)
            {
                level++;
                parentManual = parentManual.Parent as GroupManual;
            }

            if (parent is GroupManual)
            {
                RequestUtils.AddCriterion(request, new CriterionPoco { Field = String.Format("Agent.GroupLevel{0}.Id", level), Operator = (int)CriterionOperator.Equals, Value = String.Format("{0}", parent.Id) });
            }

            var factory = new DaoFactory();
            var daoRequest = factory.CreateDaoRequest(transaction);
            IList<string> errors = new List<string>();

            var values = daoRequest.QueryFromRequest(request, ref errors, limit);
            // A rule the request could not build (e.g. text on a numeric field) refuses the call
            // instead of being left out of the counts.
            if (errors.Count > 0)
            {
                throw new ArgumentException(string.Join("; ", errors));
            }

            return values;
        }

        /// <summary>
        /// For a two-part name, "Agent.Name" becomes "o.Agent.Name" and then "Agent.Name" once
        /// everything up to the first dot is cut. A name with no dot is kept whole, since IndexOf
        /// gives -1 and Substring(0) returns it all. "a.b.c" becomes "b.c".
        /// </summary>
        private PropertyProjection GetPropertyProjection(string property)
        {
            if (property.Split('.').Length == 2)
            {
                property = "o." + property;
            }
            var dot = property.IndexOf(".", StringComparison.Ordinal);
            property = property.Substring(dot + 1);
            return Projections.Property(property);
        }

        /// <summary>
        /// Depth-first walk: it adds group, then each child and its descendants in turn, running
        /// one query per group visited.
        /// </summary>
        private void GetAllFromGroup(GroupAuto group, IList<GroupAuto> groups)
        {
            groups.Add(group);
            var queryOver = session.QueryOver<GroupAuto>();
            queryOver.Where(g => g.Parent == group);
            foreach (var g in queryOver.List())
            {
                GetAllFromGroup(g, groups);
            }
        }
     }
}
