/*
 * Keeps an AgentPoco's Group and its seven GroupLevel slots in step with a manual group's Parent
 * chain, and works out group depth. UpdateGroups and UpdateGroupAfterMove build the chain top-down
 * and hand it to LoadGroups. LoadGroups first calls ClearGroups, so no slot from an earlier
 * placement survives.
 */
using System.Collections.Generic;
using System.Linq;

namespace Miletia.Manager.Common.Domain.Groups
{
    public static class GroupsUtils
    {
        /// <summary>
        /// Counts groups while walking up until the root group or a null parent, not counting the
        /// root itself: for root, A, B, group B gives 2. A group seen twice means a cycle and
        /// returns MaxStaticGroupLevel + 1.
        /// </summary>
        public static int GetStaticGroupLevel(this GroupManual group)
        {
            var level = 0;
            ISet<GroupManual> alreadyVisited = new HashSet<GroupManual>(); // For cyclic references
            while (group != null && !group.IsRootGroup)
            {
                if (!alreadyVisited.Add(group))
                {
                    return GroupManual.MaxStaticGroupLevel + 1;
                }

                level++;
                group = group.Parent;
            }

            return level;
        }

        public static void LoadGroups(this Config.AgentPoco agentPoco, IList<GroupManual> groups)
        {
            if (agentPoco == null || groups == null) return;

            // Clear existing groups
            ClearGroups(agentPoco);

            // Slot n takes groups[n-1]: with three groups, levels 1 to 3 are set and 4 to 7 stay
            // null from ClearGroups. Entries past the seventh fill no slot.
            if (groups.Count > 0)
                agentPoco.GroupLevel1 = groups[0];

            if (groups.Count > 1)
                agentPoco.GroupLevel2 = groups[1];

            if (groups.Count > 2)
                agentPoco.GroupLevel3 = groups[2];

            if (groups.Count > 3)
                agentPoco.GroupLevel4 = groups[3];

            if (groups.Count > 4)
                agentPoco.GroupLevel5 = groups[4];

            if (groups.Count > 5)
                agentPoco.GroupLevel6 = groups[5];

            if (groups.Count > 6)
                agentPoco.GroupLevel7 = groups[6];

            // Group is always the last entry, even past the seventh; an empty list makes Last()
            // throw after the slots have been cleared.
            agentPoco.Group = groups.Last();
        }

        public static void ClearGroups(this Config.AgentPoco agentPoco)
        {
            if (agentPoco == null) return;

            agentPoco.Group       = null;
            agentPoco.GroupLevel1 = null;
            agentPoco.GroupLevel2 = null;
            agentPoco.GroupLevel3 = null;
            agentPoco.GroupLevel4 = null;
            agentPoco.GroupLevel5 = null;
            agentPoco.GroupLevel6 = null;
            agentPoco.GroupLevel7 = null;
        }

        public static void UpdateGroupAfterMove(this Config.AgentPoco agentPoco, GroupManual group)
        {
            if (agentPoco == null) return;

            if (group == null)
            {
                ClearGroups(agentPoco);
                return;
            }

            var groups = new List<GroupManual> { group };
            while (group.Parent != null)
            {
                groups.Insert(0, group.Parent);
                group = group.Parent;
            }

            LoadGroups(agentPoco, groups);
        }

        public static void UpdateGroups(this Config.AgentPoco agent)
        {
            // agent must not be null, because agent.Group is read before the null check in
            // UpdateGroupAfterMove.
            UpdateGroupAfterMove(agent, agent.Group);
        }

        /// <summary>
        /// Uses the parent's stored Level plus one; otherwise walks up past parents without a
        /// Level, and a top group without a Level counts as 1. Example: top T and its child A both
        /// lack a Level, and B sits under A. The walk ends at T with levelsToAdd at 2, giving 1 + 2
        /// = 3.
        /// </summary>
        public static int? ComputeGroupLevel(this GroupManual group)
        {
            if (group.Parent == null) return 1;

            if (group.Parent.Level != null)
                return group.Parent.Level + 1;

            var levelsToAdd = 1;
            var parent      = group.Parent;
            while (parent.Parent != null && parent.Level == null)
            {
                parent = parent.Parent;
                levelsToAdd++;
            }

            return (parent.Level ?? 1) + levelsToAdd;
        }
    }
}
