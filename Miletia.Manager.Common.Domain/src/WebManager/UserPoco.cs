using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.WebApi;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Common.Roles;
using Miletia.Common.Enum;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Domain.WebManager
{
    /// <summary>
    /// Manager account; the constructor marks it active, stamps a creation time and gives it an
    /// empty role list.
    /// </summary>
    [DataContract(Name = "user")]
    [PreferenceAuthorizationTarget(Authorization.ReadWrite)]
    public class UserPoco : Entity, IGrantable
    {
        #region Members

        /// <summary>
        /// Login account
        /// </summary>
        public virtual string Login { get; set; }

        /// <summary>
        /// User's first name
        /// </summary>
        public virtual string Firstname { get; set; }

        /// <summary>
        /// User's lastname
        /// </summary>
        public virtual string Lastname { get; set; }

        /// <summary>
        /// Computed fullname from firstname and lastname
        /// </summary>
        public virtual string Fullname { get; set; }

        /// <summary>
        /// Stored hash of the current password (salted PBKDF2, or an older SHA-256/MD5 form)
        /// </summary>
        public virtual string Password { get; set; }

        /// <summary>
        /// Email's users
        /// </summary>
        public virtual string Email { get; set; }

        /// <summary>
        /// Date creation pf the account
        /// </summary>
        public virtual DateTime CreateDate { get; set; }

        /// <summary>
        /// The last login
        /// </summary>
        public virtual DateTime LastLogin { get; set; }

        /// <summary>
        /// Do login account is active
        /// </summary>
        public virtual bool IsActivate { get; set; }

        /// <summary>
        /// The account's profile
        /// </summary>
        public virtual UserProfilePoco Profile { get; set; }

        /// <summary>
        /// A set of grants applied to the account
        /// </summary>
        public virtual IList<GroupManual> GroupsGranted { get; set; }

        /// <summary>
        /// User origin
        /// </summary>
        public virtual UserOrigin Origin { get; set; }

        /// <summary>
        /// A set of roles applied to the account
        /// </summary>
        public virtual IList<RolePoco> Roles { get; set; }

        /// <summary>
        /// The account's custom layout
        /// </summary>
        public virtual string CustomLayout { get; set; }

        /// <summary>
        /// The account's custom filter
        /// </summary>
        public virtual string CustomFilter { get; set; }

        /// <summary>
        /// Show or not the unassigned 
        /// </summary>
        public virtual bool HasUnassigned { get; set; }

        /// <summary>
        /// UI settings
        /// </summary>
        public virtual UserUISettingsPoco UISettings { get; set; }

        /// <summary>
        /// Favorites Tasks Templates
        /// </summary>
        public virtual IList<TemplatePoco> FavoritesTemplates { get; set; }

        /// <summary>
        /// Secret key used for generating two factors authentication code.
        /// </summary>
        public virtual string SecretKey { get; set; }

        /// <summary>
        /// Is two factors authentication enabled for this user.
        /// </summary>
        public virtual bool TwoFAEnabled { get; set; }

        /// <summary>
        /// Should the user see hidden tasks in UI
        /// </summary>
        public virtual bool ShowHiddenTasks { get; set; }

        /// <summary>
        /// Last Certificate alert remind
        /// </summary>
        public virtual AlertSchedule LastCertificateAlertRemind { get; set; }

        /// <summary>
        /// User environment default devices listing view configuration
        /// </summary>
        public virtual ReportingPoco DefaultDevicesListView { get; set; }

        #endregion

        #region Constructor
        public UserPoco()
        {
            IsActivate = true;
            // Local time from DateTime.Now, not UTC.
            CreateDate = DateTime.Now;
            // Roles is initialised but GroupsGranted and FavoritesTemplates are not, so those stay
            // null.
            Roles = new List<RolePoco>();
        }
        #endregion

        /// <summary>
        /// None is -1, so the enum default of 0 means Local, not None.
        /// </summary>
        public enum UserOrigin
        {
            None = -1,
            Local = 0,
            AD = 1
        }
        /// <summary>
        /// Optional key linked to the user; it may be null.
        /// </summary>
        public virtual UserApiKeyPoco ApiKey { get; set; }
    }
}
