using System.Web.Security;

namespace Miletia.Web.Authentication
{
    /// <summary>
    /// File authentication
    /// </summary>
    public class FileAuthentication : IAuthentication
    {
        /// <summary>
        /// Return authentication status
        /// </summary>
        public AuthenticationUser IsValid(AuthenticationUser user)
        {
            // Checks against credentials stored in the site's configuration file; the result is a
            // new object echoing the submitted username and password.
            return new AuthenticationUser { Username = user.Username, Password = user.Password, IsAuthenticated = FormsAuthentication.Authenticate(user.Username, user.Password) };
        }

        /// <summary>
        /// Check if user is administrator
        /// </summary>
        public bool IsAdministrator(AuthenticationUser user)
        {
            // Every user who passes the file check counts as an administrator.
            return true;
        }
    }
}
