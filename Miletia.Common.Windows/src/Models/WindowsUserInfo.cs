using Miletia.Common.Mqtt;

namespace Miletia.Common.Windows.Models
{
    public class WindowsUserInfo : UserInfo
    {
        #region Public

        /// <summary>
        /// User session service id.
        /// </summary>
        public uint SessionId { get; set; }

        /// <summary>
        /// User session service name.
        /// </summary>
        public string SessionName { get; set; }

        /// <summary>
        /// True if associated user session is active.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// True if user is connected through (physical) console.
        /// </summary>
        public bool IsConsoleSession { get; set; }

        /// <summary>
        /// True if user is connected remotely through RDP.
        /// </summary>
        public bool IsRdpSession { get; set; }

        /// <summary>
        /// True if this session has been detected as using a local account instead
        /// of a domain account (or an undetectable local account).
        /// </summary>
        public bool IsLocalAccountSession { get; set; }

        /// <summary>
        /// Full user name " Domain\Username".
        /// </summary>
        public string User
        {
            get
            {
                // Null when Username is blank, so callers can tell an unnamed session apart;
                // Domain is used as is, even if empty.
                return string.IsNullOrWhiteSpace(Username) ? null : $"{Domain}\\{Username}";
            }
        }

        /// <summary>
        /// Loads required rights for this session: groups, admin rights.
        /// </summary>
        public void LoadUserRights()
        {
            // Fills group and admin data on this same instance.
            UtilsWin.LoadUserRights(this);
        }

        public override string ToString()
        {
            string name = User;
            // The user part is left out for sessions without a user name.
            return $"Session #{SessionId}: {SessionName}{(name == null ? "" : " => " + name)} [Active: {(IsActive ? "yes" : "no")}]";
        }

        #endregion
    }
}
