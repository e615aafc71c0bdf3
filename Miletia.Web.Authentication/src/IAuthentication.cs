/*
 * Declares the contract for authentication backends, a factory that supplies one, and an
 * enumeration of where a user account originates.
 */
namespace Miletia.Web.Authentication
{
    /// <summary>
    /// Authentication interface
    /// </summary>
    public interface IAuthentication
    {
        AuthenticationUser IsValid(AuthenticationUser user);
        bool IsAdministrator(AuthenticationUser user);
    }

    public enum UserOrigin
    {
        None,
        Local,
        Ldap
    }

    public interface IAuthenticator
    {
        IAuthentication GetAuthentication();
    }
}
