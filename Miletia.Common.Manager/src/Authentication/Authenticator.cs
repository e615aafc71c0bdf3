/*
 * Picks the authentication backend, LDAP or SQL, from the stored "authentication_mode" setting and
 * sends each login attempt to it. The chosen backend is kept in a static field until
 * ResetAuthenticator clears it, so a configuration change only takes effect after a reset. The
 * user named "admin" is always checked by SQL authentication, whatever the mode.
 */
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.WebManager;
using System.Security.Authentication;

namespace Miletia.Common.Manager.Authentication
{
    public static class Authenticator
    {
        private static IAuthentication _authentication;

        /// <summary>
        /// Reads the configuration only on the first call, or after a reset; later calls return the
        /// cached instance.
        /// </summary>
        private static IAuthentication GetAuthentication()
        {
            if (_authentication != null)
            {
                return _authentication;
            }
            AuthenticationMode authenticationMode;
            DaoManagerConfiguration.GetConfig("authentication_mode", out authenticationMode);

            if (authenticationMode == AuthenticationMode.Ldap)
            {
                string authenticationLdapServer;
                DaoManagerConfiguration.GetConfig("authentication_ldap_server", out authenticationLdapServer);

                if (string.IsNullOrWhiteSpace(authenticationLdapServer))
                {
                    // Nothing is cached when this throws, so the next call reads the configuration
                    // again.
                    throw new AuthenticationException("No LDAP server configured");
                }
                LdapAuthentication ldapAuthentication = new LdapAuthentication(authenticationLdapServer);
                _authentication = ldapAuthentication;
                return ldapAuthentication;
            }
            // Every mode other than Ldap falls back to SQL authentication.
            return _authentication = GetSqlAuthentication();
        }

        private static IAuthentication GetSqlAuthentication()
        {
            return new SqlAuthentication();
        }

        public static AuthenticationUser Authenticate(AuthenticationUser user)
        {
            // "admin" gets a fresh SqlAuthentication on each call and never touches or fills the
            // cache.
            IAuthentication authentication = user.Username == "admin" ? GetSqlAuthentication() : GetAuthentication();

            return authentication.IsValid(user);
        }

        /// <summary>
        /// Forces the next non-admin login to read the authentication mode again.
        /// </summary>
        public static void ResetAuthenticator()
        {
            _authentication = null;
        }
    }
}
