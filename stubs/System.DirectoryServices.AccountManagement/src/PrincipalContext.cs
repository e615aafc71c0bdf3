// Plain stand-in for System.DirectoryServices.AccountManagement (not shipped by Mono), with the
// members Miletia.Common.Manager.Authentication.LdapUtils calls. A directory (LDAP/AD) is an
// outside sign-in service that this host does not reach: opening a domain context fails as it
// does when the domain is down, so LDAP sign-in is refused and SQL sign-in is unaffected.
using System;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    public class MultipleMatchesException : Exception
    {
        public MultipleMatchesException(string message) : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            throw new PrincipalServerDownException("No directory service is available on this host: " + name);
        }

        public PrincipalContext(ContextType contextType, string name, string userName, string password) : this(contextType, name)
        {
        }

        public bool ValidateCredentials(string userName, string password)
        {
            return false;
        }

        public void Dispose()
        {
        }
    }

    public class Principal
    {
        public string Name { get; set; }
    }

    public class UserPrincipal
    {
        public string SamAccountName { get; set; }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return null;
        }

        public object GetUnderlyingObject()
        {
            return null;
        }

        // No directory is reachable, so a user belongs to no group.
        public System.Collections.Generic.IEnumerable<Principal> GetGroups(PrincipalContext context)
        {
            return new Principal[0];
        }
    }
}
