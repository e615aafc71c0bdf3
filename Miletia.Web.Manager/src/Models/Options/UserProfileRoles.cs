using System.Collections.Generic;
using System.Linq;

namespace Miletia.Web.Manager.Models.Options
{
	/// <summary>
	/// A right of the profile page and the role name that gives each of its levels.
	/// </summary>
	public class UserProfileRole
	{
		private readonly IDictionary<UserProfileRoleLevel, string> _roleNames;

		public UserProfileRole(string name, IDictionary<UserProfileRoleLevel, string> roleNames)
		{
			Name = name;
			_roleNames = roleNames;
		}

		public string Name { get; }

		public bool Contains(string roleName) => _roleNames.Values.Contains(roleName);

		public UserProfileRoleLevel GetLevel(string roleName) => _roleNames.FirstOrDefault(x => x.Value == roleName).Key;

		public string GetRoleName(UserProfileRoleLevel level) => _roleNames.TryGetValue(level, out var roleName) ? roleName : null;
	}

	/// <summary>
	/// The rights of the profile page over the roles AccountManager creates: a role with view and
	/// manage variants is one right with levels, the other roles are rights with the full level only.
	/// </summary>
	public static class UserProfileRoles
	{
		private static readonly UserProfileRole[] Roles = new[]
			{
				"superadmin_right", "accounter_manage", "manager_manage", "licenser_manage", "enroller_manage", "discover_manage",
				"singleView_right", "multiView_right", "resources_right", "reporting_right", "remoteservices_right", "deviceGroups_right",
				"recurrent_task_config", "taskList_settings", "file_transfer_config", "patch_management_right",
				"android_manage", "android_administrate", "notification_system", "notification_right"
			}
			.Select(x => new UserProfileRole(x, new Dictionary<UserProfileRoleLevel, string> { { UserProfileRoleLevel.FullRight, x } }))
			.Concat(new[] { "monitoring", "conformity", "AP" }.Select(x => new UserProfileRole(x, new Dictionary<UserProfileRoleLevel, string>
			{
				{ UserProfileRoleLevel.ViewRight, x + "_right_view" },
				{ UserProfileRoleLevel.FullRight, x + "_right_manage," + x + "_right_view" },
				{ UserProfileRoleLevel.FullRightDegraded, x + "_right_manage" }
			})))
			.Concat(new[]
			{
				new UserProfileRole("template", new Dictionary<UserProfileRoleLevel, string>
				{
					{ UserProfileRoleLevel.ViewRight, "template_right_load" },
					{ UserProfileRoleLevel.FullRight, "template_right_load,template_right_all" },
					{ UserProfileRoleLevel.FullRightDegraded, "template_right_all" }
				}),
				new UserProfileRole("securevnc", new Dictionary<UserProfileRoleLevel, string>
				{
					{ UserProfileRoleLevel.ViewRight, "securevnc_right_gdpronly" },
					{ UserProfileRoleLevel.FullRight, "securevnc_right_withoutnotif" },
					{ UserProfileRoleLevel.FullRightDegraded, "securevnc_right_notifyuser" }
				})
			})
			.ToArray();

		/// <summary>
		/// The right a role name belongs to, or null.
		/// </summary>
		public static UserProfileRole Find(string roleName) => Roles.FirstOrDefault(x => x.Contains(roleName));

		/// <summary>
		/// The role name that gives a right at a level, or null.
		/// </summary>
		public static string GetRoleName(string name, UserProfileRoleLevel level) => Roles.FirstOrDefault(x => x.Name == name)?.GetRoleName(level);
	}
}
