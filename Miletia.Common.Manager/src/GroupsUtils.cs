/*
 * Extension helpers over groups. IsAncestorOf walks a group's parent chain, and ConvertToTree
 * turns a group model into a TreeItem node for a jsTree view, setting its title, data attributes,
 * CSS classes, icon and rel type by group type.
 */
using Miletia.Dao.Models;
using Miletia.Dao.Models.Groups;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Common.Manager
{
	public static class GroupsUtils
	{
		/// <summary>
		/// Starts from the descendant's parent, so a group is not counted as its own ancestor;
		/// returns false for a null descendant or once the chain ends.
		/// </summary>
		public static bool IsAncestorOf(this GroupManual ancestor, GroupManual descendant)
		{
			if (descendant == null)
			{
				return false;
			}

			GroupManual groupManual = descendant;
			do
			{
				if (groupManual.Parent == ancestor)
				{
					return true;
				}
				groupManual = groupManual.Parent;
			}
			while (groupManual != null);
			return false;
		}

		public static TreeItem ConvertToTree(this GroupModel group, GroupManual rootGroup, int? current = null, bool isRoot = false, bool showDevicesCount = true, bool forceLeaf = false, bool disabled = false)
		{
			string title = group.Name;

			// Appends the count in brackets, e.g. name Sales with Count 12 gives "Sales (12)".
			if (showDevicesCount)
			{
				title += string.Format(" ({0})", group.Count);
			}

			TreeItem tree = new TreeItem
			{
				Detail = new ItemDetail { Title = title },
				Attributes = new TreeAttributes
				{
					{ "data-groupId", group.Id },
					{ "data-groupName", group.Name }
				}
			};


			// The current group gets the element id group-{Id} and the jstree-clicked class, so it
			// shows as selected.
			if (current == group.Id)
			{
				tree.Detail.Attributes = new TreeAttributes { Id = string.Format("group-{0}", group.Id) };
				tree.Detail.Attributes["class"] = "jstree-clicked";
			}

			string classType = string.Empty;
			// Empty groups are leaves unless they are the root group; the leaf class keeps a
			// trailing space so a type class can follow, giving e.g. "jstree-leaf
			// tree-static-group".
			if (forceLeaf || (group.Size == 0 && group.Id != rootGroup.Id))
			{
				classType = "jstree-leaf ";
			}

			if (group.Type == GroupType.Unassigned)
			{
				classType += "tree-unassigned";
				tree.Detail.Icon = "tree-unassigned";
				tree.Attributes.Add("rel", "others");
			}
			else if (group.Type == GroupType.AllGroups)
			{
				classType += "tree-all-groups";
				tree.Detail.Icon = "tree-all-groups";
				tree.Attributes.Add("rel", "allgroups");
			}
			else if (group.Type == GroupType.AllDevices)
			{
				classType += "tree-all-devices";
				tree.Detail.Icon = "tree-all-devices";
				tree.Attributes.Add("rel", "alldevices");
			}
			else if (group.Type == GroupType.Static)
			{
				classType += "tree-static-group";
				tree.Attributes.Add("rel", disabled ? "disabled" : "group");
			}
			else if (group.Type == GroupType.ActiveDirectory)
			{
				classType += "tree-active-directory-group";
				tree.Attributes.Add("rel", isRoot ? "adDC" : "adgroup");
			}

			tree.Attributes.Add("class", classType);

			return tree;
		}
	}
}
