/*
 * Manual groups form a tree through Parent and Childs, and the members here walk up the Parent
 * chain, comparing or collecting Ids as they go. The root group is recognised only by its Name
 * equalling ROOT_GROUP. Level is an optional stored depth; GroupsUtils.ComputeGroupLevel can
 * derive it when it is missing.
 */
using System;
using System.Collections.Generic;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.CustomField;

namespace Miletia.Manager.Common.Domain.Groups
{
    [Serializable]
    public class GroupManual : Group
    {
        public const string ROOT_GROUP = "4a7645c6-e766-4390-90b8-e0d107ea2155";

        /// <summary>
        /// Matches the seven GroupLevel slots that GroupsUtils fills on an agent;
        /// GetStaticGroupLevel returns one more than this when it meets a cycle.
        /// </summary>
        public const int MaxStaticGroupLevel = 7;

        [NotReportingExportable]
        public virtual GroupManual Parent { get; set; }

        [NotReportingExportable]
        public virtual IList<Group> Childs { get; set; } = new List<Group>();

        [NotReportingExportable]
        public virtual int? Level { get; set; }

        public virtual IList<GroupSettingsPoco> Settings { get; set; }

        [NotReportingExportable]
        public virtual IList<CustomFieldPoco> CustomFields { get; set; }

        public virtual bool IsRootGroup => Name == ROOT_GROUP;

        /// <summary>
        /// True when this group is any ancestor of the argument, not only its direct parent,
        /// comparing Ids at each step up the chain; a null argument or a group with no parent gives
        /// false.
        /// </summary>
        public virtual bool GroupIsParentOf(GroupManual groupManual)
        {
            var isParent = false;
            if (groupManual != null && groupManual.Parent != null)
            {
                isParent = groupManual.Parent.Id == Id;
                if (!isParent)
                {
                    isParent = GroupIsParentOf(groupManual.Parent);
                }
            }
            return isParent;
        }

        public virtual GroupManual GetTopLevelGroup()
        {
            var parent = this;
            while (parent.Parent != null)
            {
                parent = parent.Parent;
            }
            return parent;
        }

        public virtual int[] Hierarchy
        {
            get
            {
                var ids          = new List<int>();
                var currentGroup = this;
                while (currentGroup != null)
                {
                    // Inserting at index 0 keeps the order top-down: for a top group 1, a child 5
                    // and a grandchild 9, the grandchild yields [1, 5, 9] and Ascendants yields
                    // [1, 5].
                    ids.Insert(0, currentGroup.Id);
                    currentGroup = currentGroup.Parent;
                }
                return ids.ToArray();
            }
        }

        public virtual int[] Ascendants
        {
            get
            {
                var ids          = new List<int>();
                var currentGroup = Parent;
                while (currentGroup != null)
                {
                    ids.Insert(0, currentGroup.Id);
                    currentGroup = currentGroup.Parent;
                }
                return ids.ToArray();
            }
        }
    }
}
