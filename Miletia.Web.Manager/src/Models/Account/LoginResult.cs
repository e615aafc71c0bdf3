namespace Miletia.Web.Manager.Models.Account
{
    /// <summary>
    /// Answer of the login request read by the login page.
    /// </summary>
    public class LoginResult
    {
        public LoginResult(string returnUrl)
        {
            ReturnUrl = returnUrl;
        }

        /// <summary>
        /// The page to open once logged in.
        /// </summary>
        public string ReturnUrl { get; set; }

        public bool Success { get; set; }

        /// <summary>
        /// The user has two-factor authentication: the pin code must be sent with the login.
        /// </summary>
        public bool NeedPinCode { get; set; }

        /// <summary>
        /// The user has a session elsewhere: the login must be sent again to close it.
        /// </summary>
        public bool AlreadyLoggedIn { get; set; }
    }
}
