/*
 * Login kinds: Standard is 0, which is also the default value, and SSO is 1.
 */
namespace Miletia.Common.Models.ApplicationConfiguration
{
    public enum LoginType
    {
        Standard,
        SSO
    }
}
