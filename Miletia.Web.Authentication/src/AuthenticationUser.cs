/*
 * Carries a user's credentials into an authentication check and its result back out, with a
 * message and flags for password or PIN errors.
 */
namespace Miletia.Web.Authentication
{
    /// <summary>
    /// Web authentication helper
    /// </summary>
    public class AuthenticationUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsAuthenticated { get; set; }
        public string Message { get; set; }
        public bool PasswordError { get; set; }
        public bool PinCodeError { get; set; }
    }
}
