namespace Miletia.AccountEngine
{
	#region Imports

	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Security.Principal;
	using System.Text;

	using Miletia.Common;
	using Miletia.Common.Utils;
	using Miletia.Dao;
	using Miletia.Dao.Repository.Common;
	using Miletia.Dao.Repository.Groups;
	using Miletia.Dao.Repository.Monitoring;
	using Miletia.Dao.Repository.WebManager;
	using Miletia.Manager.Common.Domain.Common;
	using Miletia.Manager.Common.Domain.Groups;
	using Miletia.Manager.Common.Domain.WebManager;
	using Miletia.Manager.Common.Utils;

	using OtpNet;

	#endregion

	/// <summary>
	/// The two-factor setup data shown to a user: the account label and the shared key to type in
	/// an authenticator application.
	/// </summary>
	public class SetupCode
	{
		public string Account { get; set; }

		public string ManualEntryKey { get; set; }
	}

	/// <summary>
	/// The password hashes of <see cref="AccountManager"/> in extension form.
	/// </summary>
	public static class AccountExtensions
	{
		public static string Sha256Encrypt(this string value) => AccountManager.Sha256Encrypt(value);
	}

	/// <summary>
	/// Accounts and roles of the manager, stored through the DAO: password hashes, two-factor
	/// codes, role membership and the initial admin account.
	/// </summary>
	public class AccountManager
	{
		#region Fields

		/// <summary>
		/// Roles created at start; the superadmin profile and the admin account get all of them.
		/// </summary>
		private static readonly string[] DefaultRoles =
		{
			"superadmin_right", "accounter_manage", "manager_manage", "licenser_manage", "enroller_manage", "discover_manage",
			"singleView_right", "multiView_right", "resources_right", "reporting_right", "remoteservices_right", "deviceGroups_right",
			"monitoring_right_view", "monitoring_right_manage", "monitoring_right_manage,monitoring_right_view",
			"conformity_right_view", "conformity_right_manage", "conformity_right_manage,conformity_right_view",
			"template_right_load", "template_right_all", "template_right_load,template_right_all",
			"AP_right_view", "AP_right_manage", "AP_right_manage,AP_right_view",
			"recurrent_task_config", "taskList_settings", "file_transfer_config", "patch_management_right",
			"android_manage", "android_administrate", "notification_system", "notification_right",
			"securevnc_right_withoutnotif", "securevnc_right_notifyuser", "securevnc_right_gdpronly"
		};

		private readonly DaoUser daoUser;

		private readonly DaoRole daoRole;

		private readonly DaoUserProfile daoUserProfile;

		private readonly DaoMonitoringRule daoMonitoringRule;

		private readonly DaoRecipe daoRecipe;

		private readonly DaoGroupManual daoGroupManual;

		#endregion

		#region Constructors

		/// <summary>
		/// Each method uses only some repositories; the others may be null.
		/// </summary>
		public AccountManager(DaoUser daoUser, DaoRole daoRole, DaoUserProfile daoUserProfile = null, DaoMonitoringRule daoMonitoringRule = null, DaoRecipe daoRecipe = null, DaoGroupManual daoGroupManual = null)
		{
			this.daoUser = daoUser;
			this.daoRole = daoRole;
			this.daoUserProfile = daoUserProfile;
			this.daoMonitoringRule = daoMonitoringRule;
			this.daoRecipe = daoRecipe;
			this.daoGroupManual = daoGroupManual;
		}

		#endregion

		#region Passwords and two-factor codes

		/// <summary>
		/// Start of a password stored by <see cref="HashPassword"/>.
		/// </summary>
		private const string PasswordHashPrefix = "$pbkdf2-sha256$";

		private const int PasswordHashIterations = 10000;

		/// <summary>
		/// The form passwords are stored in: PBKDF2 (HMAC-SHA-256) of the UTF-8 text with a new
		/// random salt, as "$pbkdf2-sha256$iterations$salt$hash" (salt and hash in base64).
		/// </summary>
		public static string HashPassword(string password)
		{
			var salt = new byte[16];
			using (var random = RandomNumberGenerator.Create())
			{
				random.GetBytes(salt);
			}
			return PasswordHashPrefix + PasswordHashIterations + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(DerivePasswordHash(password, salt, PasswordHashIterations));
		}

		/// <summary>
		/// True when the password matches the stored value: the form of <see cref="HashPassword"/>,
		/// or an older form (SHA-256 or MD5 hexadecimal, see <see cref="IsOldPasswordHash"/>).
		/// </summary>
		public static bool VerifyPassword(string password, string storedPassword)
		{
			if (string.IsNullOrEmpty(storedPassword))
			{
				return false;
			}

			if (!IsOldPasswordHash(storedPassword))
			{
				var parts = storedPassword.Substring(PasswordHashPrefix.Length).Split('$');
				return parts.Length == 3 && FixedTimeEquals(DerivePasswordHash(password, Convert.FromBase64String(parts[1]), int.Parse(parts[0])), Convert.FromBase64String(parts[2]));
			}

			var stored = Encoding.ASCII.GetBytes(storedPassword.ToLowerInvariant());
			return FixedTimeEquals(Encoding.ASCII.GetBytes(Sha256Encrypt(password)), stored) | FixedTimeEquals(Encoding.ASCII.GetBytes(MD5Encrypt(password)), stored);
		}

		/// <summary>
		/// True when the stored value is not in the form of <see cref="HashPassword"/>: a password
		/// stored before it, which is re-stored in that form at its next sign-in.
		/// </summary>
		public static bool IsOldPasswordHash(string storedPassword)
		{
			return storedPassword == null || !storedPassword.StartsWith(PasswordHashPrefix, StringComparison.Ordinal);
		}

		private static byte[] DerivePasswordHash(string password, byte[] salt, int iterations)
		{
			using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? string.Empty), salt, iterations, HashAlgorithmName.SHA256))
			{
				return pbkdf2.GetBytes(32);
			}
		}

		/// <summary>
		/// Compares in a time that depends on the lengths only, not on where the bytes differ.
		/// </summary>
		private static bool FixedTimeEquals(byte[] left, byte[] right)
		{
			var difference = left.Length ^ right.Length;
			for (var i = 0; i < left.Length && i < right.Length; i++)
			{
				difference |= left[i] ^ right[i];
			}
			return difference == 0;
		}

		/// <summary>
		/// Lower-case hexadecimal SHA-256 of the UTF-8 text: the older password form, still
		/// accepted by <see cref="VerifyPassword"/>.
		/// </summary>
		public static string Sha256Encrypt(string value)
		{
			return Encoding.UTF8.GetBytes(value ?? string.Empty).GetThumbprint(HashAlgorithmType.Sha256);
		}

		/// <summary>
		/// Lower-case hexadecimal MD5 of the UTF-8 text: the oldest password form, still accepted
		/// by <see cref="VerifyPassword"/>.
		/// </summary>
		public static string MD5Encrypt(string value)
		{
			using (var md5 = MD5.Create())
			{
				return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)).Select(x => x.ToString("x2")));
			}
		}

		/// <summary>
		/// Gives the user a new secret key when it has none (the caller saves the user) and returns
		/// what an authenticator application needs.
		/// </summary>
		public static SetupCode Generate2FACode(UserPoco user)
		{
			if (string.IsNullOrWhiteSpace(user.SecretKey))
			{
				user.SecretKey = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
			}

			return new SetupCode { Account = $"{OemConfiguration.ProductName}:{user.Login}", ManualEntryKey = user.SecretKey };
		}

		/// <summary>
		/// Checks a time-based code against the user's secret key, one 30 s step early or late
		/// accepted. False when the user has no key.
		/// </summary>
		public static bool CheckPinCode(UserPoco user, string pinCode)
		{
			if (user == null || string.IsNullOrWhiteSpace(user.SecretKey) || string.IsNullOrWhiteSpace(pinCode))
			{
				return false;
			}

			var totp = new Totp(Base32Encoding.ToBytes(user.SecretKey));
			return totp.VerifyTotp(pinCode.Trim(), out _, new VerificationWindow(1, 1));
		}

		#endregion

		#region Roles

		/// <summary>
		/// True when the principal holds any of the comma-separated roles.
		/// </summary>
		public static bool IsInRole(IPrincipal user, string roles)
		{
			return user != null && roles.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Any(x => user.IsInRole(x.Trim()));
		}

		public RolePoco GetRole(string roleName)
		{
			return this.daoRole.GetByName(roleName);
		}

		public bool RoleExists(string roleName)
		{
			return this.GetRole(roleName) != null;
		}

		public void CreateRole(string roleName)
		{
			if (!this.RoleExists(roleName))
			{
				this.daoRole.Save(new RolePoco { Name = roleName });
			}
		}

		/// <summary>
		/// False when the role does not exist. A role held by users is refused with an exception
		/// when <paramref name="throwOnPopulatedRole"/> is set, else removed from them first.
		/// </summary>
		public bool DeleteRole(string roleName, bool throwOnPopulatedRole)
		{
			var role = this.GetRole(roleName);
			if (role == null)
			{
				return false;
			}

			if (role.Users != null && role.Users.Count > 0)
			{
				if (throwOnPopulatedRole)
				{
					throw new InvalidOperationException($"The role {roleName} is held by {role.Users.Count} user(s).");
				}

				foreach (var user in role.Users.ToList())
				{
					user.Roles.Remove(role);
				}
			}

			return this.daoRole.Delete(role);
		}

		public string[] GetAllRoles()
		{
			return this.daoRole.GetAll().Select(x => x.Name).ToArray();
		}

		public string[] GetUsersInRole(string roleName)
		{
			var role = this.GetRole(roleName);
			return role?.Users == null ? new string[0] : role.Users.Select(x => x.Login).ToArray();
		}

		public bool IsUserInRole(string username, string roleName)
		{
			return this.daoUser.IsUserInRole(username, roleName);
		}

		public string[] FindUsersInRole(string roleName, string usernameToMatch)
		{
			return this.daoUser.FindUsersInRole(roleName, usernameToMatch).Select(x => x.Login).ToArray();
		}

		public void AddUsersToRoles(string[] usernames, string[] roleNames)
		{
			var roles = roleNames.Select(this.GetRole).Where(x => x != null).ToList();
			foreach (var user in this.daoUser.GetAllFromUsernames(usernames))
			{
				foreach (var role in roles.Where(x => !user.Roles.Contains(x)))
				{
					user.Roles.Add(role);
				}
				this.daoUser.Update(user);
			}
		}

		public void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
		{
			foreach (var user in this.daoUser.GetAllFromUsernames(usernames))
			{
				foreach (var role in user.Roles.Where(x => roleNames.Contains(x.Name)).ToList())
				{
					user.Roles.Remove(role);
				}
				this.daoUser.Update(user);
			}
		}

		#endregion

		#region Initialization

		/// <summary>
		/// Makes sure the default roles, the root group, the superadmin profile holding every role
		/// and the admin account (password "admin" when created) exist, and grants the root group
		/// to the monitoring rules and automations that have no group. Runs in the transaction of
		/// the given repositories.
		/// </summary>
		public void CheckAndInitialize(DaoTransaction transaction)
		{
			foreach (var roleName in DefaultRoles)
			{
				this.CreateRole(roleName);
			}
			var roles = this.daoRole.GetAll();

			var rootGroup = this.daoGroupManual.GetRootGroup();
			if (rootGroup == null)
			{
				rootGroup = new GroupManual { Name = GroupManual.ROOT_GROUP, Level = 0 };
				this.daoGroupManual.Save(rootGroup);
			}

			var profile = this.daoUserProfile.GetByName(ManagerCommon.PROFILE_ADMIN) ?? new UserProfilePoco { Name = ManagerCommon.PROFILE_ADMIN };
			AddMissing(profile.Roles, roles);
			this.daoUserProfile.SaveOrUpdate(profile);

			var admin = this.daoUser.GetAdmin();
			if (admin == null)
			{
				admin = new UserPoco
				{
					Login = ManagerCommon.USER_ADMIN,
					Firstname = ManagerCommon.USER_ADMIN,
					Lastname = ManagerCommon.USER_ADMIN,
					Fullname = ManagerCommon.USER_ADMIN,
					Password = HashPassword(ManagerCommon.USER_PASSWORD),
					Origin = UserPoco.UserOrigin.Local,
					HasUnassigned = true
				};
			}
			admin.Profile = profile;
			AddMissing(admin.Roles, roles);
			admin.GroupsGranted = admin.GroupsGranted ?? new List<GroupManual>();
			AddMissing(admin.GroupsGranted, new[] { rootGroup });
			this.daoUser.SaveOrUpdate(admin);

			IEnumerable<IGrantable> grantables = this.daoMonitoringRule.GetAll().Cast<IGrantable>().Concat(this.daoRecipe.GetAll());
			foreach (var grantable in grantables.Where(x => x.GroupsGranted == null || x.GroupsGranted.Count == 0))
			{
				grantable.GroupsGranted = new List<GroupManual> { rootGroup };
			}
			// The granted roles and groups are written now: on a new database the caller's
			// transaction is no longer active by then, so its commit would not flush them.
			transaction.Session.Flush();
		}

		private static void AddMissing<T>(IList<T> target, IEnumerable<T> items)
		{
			foreach (var item in items.Where(x => !target.Contains(x)).ToList())
			{
				target.Add(item);
			}
		}

		#endregion
	}
}
