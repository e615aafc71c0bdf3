/*
 * Picks the authentication backend from configuration: LDAP authentication, built with the
 * configured server, when authentication_mode equals "1", and SQL-based authentication otherwise.
 */
using Miletia.Dao.Repository.WebManager;
using Miletia.Web.Authentication;

namespace Miletia.Web.Manager.Engine
{
    public class WpAuthentication : IAuthenticator
    {
        public IAuthentication GetAuthentication()
        {     
            IAuthentication result = null;
            if (DaoManagerConfiguration.GetConfig("authentication_mode") == 1.ToString())
            {
                result = new LdapAuthentication(DaoManagerConfiguration.GetConfig("authentication_ldap_server"));
            }

            // Any other mode value falls back to SqlAuthentication.
            if (result == null)
            {
                result = new SqlAuthentication();
            }

            return result;
        }
    }
}
