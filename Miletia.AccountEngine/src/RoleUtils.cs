namespace Miletia.AccountEngine
{
	#region Imports

	using System.Linq;

	using Miletia.Manager.Common.Domain.WebManager;

	#endregion

	/// <summary>
	/// The role utils.
	/// </summary>
	public static class RoleUtils
    {
		#region Public Methods and Operators

		/// <summary>
		/// The can enroll device.
		/// </summary>
		/// <param name="user">
		/// The user.
		/// </param>
		/// <returns>
		/// The <see cref="bool"/>.
		/// </returns>
		public static bool CanEnrollDevices(this UserPoco user)
        {
            // Every check reads user.Roles without a null guard, so both the user and its role
            // collection must be non-null.
            return user.Roles.Any(x => x.Name == "enroller_manage");
        }

		/// <summary>
		/// The can see monitoring rules.
		/// </summary>
		/// <param name="user">
		/// The user.
		/// </param>
		/// <returns>
		/// The <see cref="bool"/>.
		/// </returns>
		public static bool CanSeeMonitoringRule(this UserPoco user)
        {
            // Any of the view name, the manage name or the combined name grants viewing, so manage
            // implies view. A user with no roles, or only other roles, gets false.
            return user.Roles.Any(x => x.Name == "monitoring_right_view" || x.Name == "monitoring_right_manage" || x.Name == "monitoring_right_manage,monitoring_right_view");
        }

		/// <summary>
		/// The can edit monitoring rules.
		/// </summary>
		/// <param name="user">
		/// The user.
		/// </param>
		/// <returns>
		/// The <see cref="bool"/>.
		/// </returns>
		public static bool CanEditMonitoringRule(this UserPoco user)
        {
            // Editing needs the manage right; a role named only "monitoring_right_view" sees rules
            // but cannot edit them.
            return user.Roles.Any(x => x.Name == "monitoring_right_manage" || x.Name == "monitoring_right_manage,monitoring_right_view");
        }

		/// <summary>
		/// The can see task templates.
		/// </summary>
		/// <param name="user">
		/// The user.
		/// </param>
		/// <returns>
		/// The <see cref="bool"/>.
		/// </returns>
		public static bool CanSeeTaskTemplate(this UserPoco user)
		{
            // A role name matches only as a whole, exact, case-sensitive string, so the combined
            // name "template_right_load,template_right_all" must be listed on its own; a role
            // holding both rights under that single name would otherwise fail both single-name
            // tests.
            return user.Roles.Any(x => x.Name == "template_right_all" || x.Name == "template_right_load,template_right_all" || x.Name == "template_right_load");
        }

		/// <summary>
		/// The can see conformity templates.
		/// </summary>
		/// <param name="user">
		/// The user.
		/// </param>
		/// <returns>
		/// The <see cref="bool"/>.
		/// </returns>
		public static bool CanSeeConformityTemplate(this UserPoco user)
		{
            // Like monitoring rules, manage implies view. The combined name lists manage first, so
            // a role written "conformity_right_view,conformity_right_manage" would not match.
            return user.Roles.Any(x => x.Name == "conformity_right_manage" || x.Name == "conformity_right_manage,conformity_right_view" || x.Name == "conformity_right_view");
        }

		/// <summary>
		/// The can edit conformity templates.
		/// </summary>
		/// <param name="user">
		/// The user.
		/// </param>
		/// <returns>
		/// The <see cref="bool"/>.
		/// </returns>
		public static bool CanEditConformityTemplate(this UserPoco user)
		{
            // Keep this list a subset of the one in CanSeeConformityTemplate, or a user could edit
            // templates they are not allowed to see.
            return user.Roles.Any(x => x.Name == "conformity_right_manage" || x.Name == "conformity_right_manage,conformity_right_view");
        }

		/// <summary>
		/// The can see scenarios.
		/// </summary>
		/// <param name="user">
		/// The user.
		/// </param>
		/// <returns>
		/// The <see cref="bool"/>.
		/// </returns>
		public static bool CanSeeScenario(this UserPoco user)
		{
            // Scenario rights use the "AP_" prefix with upper-case letters; because the comparison
            // is exact, "ap_right_view" would not match.
            return user.Roles.Any(x => x.Name == "AP_right_manage" || x.Name == "AP_right_manage,AP_right_view" || x.Name == "AP_right_view");
        }

        /// <summary>
        /// The can edit scenarios.
        /// </summary>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool CanEditScenario(this UserPoco user)
        {
            // Editing scenarios requires the manage name, alone or in the combined form.
            return user.Roles.Any(x => x.Name == "AP_right_manage" || x.Name == "AP_right_manage,AP_right_view");
        }

        /// <summary>
        /// The can use notification system.
        /// </summary>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool CanUseNotification(this UserPoco user)
        {
            return user.Roles.Any(x => x.Name == "notification_system");
        }

        /// <summary>
        /// The can configure notification system.
        /// </summary>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool CanConfigureNotification(this UserPoco user)
        {
            // Configuring is a separate role from using; holding "notification_right" does not
            // grant CanUseNotification.
            return user.Roles.Any(x => x.Name == "notification_right");
        }

        /// <summary>
        /// The can manage groups.
        /// </summary>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool CanManageGroups(this UserPoco user)
        {
            return user.Roles.Any(x => x.Name == "deviceGroups_right");
        }

		#endregion
	}
}
