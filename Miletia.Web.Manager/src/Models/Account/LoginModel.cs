namespace Miletia.Web.Manager.Models.Account
{
    /// <summary>
    /// Data of the login page: the message to show, the page to return to and the other session
    /// that was closed by a forced logoff.
    /// </summary>
    public class LoginModel
    {
        public string MessageKey { get; set; }

        public string ReturnUrl { get; set; }

        public bool DisplayForcedLogoff { get; set; }

        public string Browser { get; set; }

        public string Location { get; set; }
    }
}
