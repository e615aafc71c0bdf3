namespace Miletia.Web.Manager.Controllers
{
	/// <summary>
	/// Role lists for [Authorize(Roles = ...)]; the names are those AccountManager creates.
	/// </summary>
	public static class RoleAuthorization
	{
		public const string SuperadminOnly = "superadmin_right";
		public const string PrivilegeAccounterManage = "accounter_manage";
		public const string PrivilegeAndroidAdministrate = "android_administrate";
		public const string PrivilegeFileTransfer = "file_transfer_config";
		public const string PrivilegeNotification = "notification_right";
		public const string ManagerManageOrFileTransfer = "manager_manage,file_transfer_config";
	}
}
