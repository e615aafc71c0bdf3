using System;
using System.Collections.Generic;
using Miletia.Web.Manager.Models.Options;

namespace Miletia.Web.Manager.Models.Account
{
    /// <summary>
    /// A user as the accounts page shows it.
    /// </summary>
    public class User
    {
        public int Id { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// The login, as the profiles page names it.
        /// </summary>
        public string Login { get; set; }

        public string Fullname { get; set; }

        public string MailAddress { get; set; }

        public DateTime CreationDate { get; set; }

        public bool Enabled { get; set; }

        public bool TwoFactorAuthEnabled { get; set; }

        public bool TwoFactorConfigured { get; set; }

        public string Origin { get; set; }

        public UserProfile UserProfile { get; set; }

        /// <summary>
        /// Whether the current user may delete, disable or edit this user.
        /// </summary>
        public bool SensitiveActionAllowed { get; set; }
    }

    /// <summary>
    /// The profile of a user; the profile with id 0 stands for "no profile".
    /// </summary>
    public class UserProfile
    {
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The users of the profile, on the profiles page.
        /// </summary>
        public User[] Users { get; set; }

        /// <summary>
        /// The level of each right of the profile, by right name (see UserProfileRoles).
        /// </summary>
        public IDictionary<string, UserProfileRoleLevel> Roles { get; set; } = new Dictionary<string, UserProfileRoleLevel>();
    }
}
