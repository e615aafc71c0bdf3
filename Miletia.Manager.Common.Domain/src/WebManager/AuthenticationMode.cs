namespace Miletia.Manager.Common.Domain.WebManager
{
    public enum AuthenticationMode
    {
        /// <summary>
        /// Sql is zero and is the default mode.
        /// </summary>
        Sql = 0,
        Ldap = 1,
        // The web manager (Miletia.Web.Manager) names the directory mode AD.
        AD = Ldap
    }
}
