/*
 * Contract for a backend that checks a user's credentials and returns the outcome.
 */
namespace Miletia.Common.Manager.Authentication
{
    public interface IAuthentication
    {
        AuthenticationUser IsValid(AuthenticationUser user);
    }
}
