/*
 * Expands manual groups into their subtrees so that a scope comes out as a flat array of group
 * ids.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Utils
{
	public static class GroupExtensions
	{
		public static IList<GroupManual> GetGroupAndAllChildren(this GroupManual group)
		{
			var result = new List<GroupManual> { group };
			// Depth-first pre-order: the group first, then each GroupManual child's subtree.
			// Children of other types are skipped along with their descendants.
			foreach (var child in group.Childs)
			{
				var manualChild = child as GroupManual;
				if (manualChild != null)
				{
					var list = GetGroupAndAllChildren(manualChild);
					result.AddRange(list);
				}
			}
			return result;
		}

        public static int[] GetScope(this IGrantable grantable)
        {
            return GetScope(grantable.GroupsGranted);
        }

		public static int[] GetScope(this IList<GroupManual> groups)
		{
            // Overlapping granted groups, such as a parent and its child, give duplicate ids.
            return groups.SelectMany(x => x.GetGroupAndAllChildren()).Select(x => x.Id).ToArray();
		}
	}
}
