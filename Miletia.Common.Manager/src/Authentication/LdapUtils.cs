/*
 * Wraps domain access for LdapAuthentication, keeping a PrincipalContext and the last found
 * UserPrincipal as shared state. ConnectToDomain creates the context once, and ValidateCredentials
 * checks a password and then rebinds the context to that user. FindByIdentity then looks the user
 * up in that context and caches it, and GetDirectoryEntry returns the cached user's directory
 * object, so these calls depend on that order. GetGroups works apart from this state, binding its
 * own DirectoryEntry with the user's credentials to read group names. All public methods are
 * virtual.
 */
using Miletia.Common.Logging;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Miletia.Common.Manager.Authentication
{
    public class LdapUtils
    {
        private PrincipalContext _principalContext;
        private UserPrincipal _userPrincipal;

        public string Domain { get; }

        public LdapUtils(string domain)
        {
            Domain = domain;
        }

        /// <summary>
        /// Returns null when no user is found or the identity matches several accounts; in both
        /// cases the cached principal is cleared, so a later GetDirectoryEntry returns null.
        /// </summary>
        public virtual string FindByIdentity(string username)
        {
            try
            {
                _userPrincipal = UserPrincipal.FindByIdentity(_principalContext, username);
            }
            catch (MultipleMatchesException e)
            {
                string error = string.Format("No information can be found in the LDAP for the user: {0}", username);
                Logger.GetLogger(this).Error(error, e);
                _userPrincipal = null;
            }
            return _userPrincipal == null ? null : _userPrincipal.SamAccountName;
        }

        /// <summary>
        /// The context is created once and then reused, including the user-bound one set by
        /// ValidateCredentials. After a failed attempt the field stays null, so the next call tries
        /// again.
        /// </summary>
        public virtual bool ConnectToDomain()
        {
            if (_principalContext == null)
            {
                try
                {
                    _principalContext = new PrincipalContext(ContextType.Domain, Domain);
                }
                catch (Exception e)
                {
                    string error = string.Format("The domain {0} is unreachable.", Domain);
                    Logger.GetLogger(this).Error(error, e);
                }
            }
            return _principalContext != null;
        }

        /// <summary>
        /// Returns false on any exception. An LdapException with error code 81 also writes the
        /// unreachable message key onto the user, which LdapAuthentication.InvalidCredentials
        /// reports; other LdapException codes are not logged.
        /// </summary>
        public virtual bool ValidateCredentials(AuthenticationUser user)
        {
            bool validateCredential = false;
            try
            {
                validateCredential = _principalContext.ValidateCredentials(user.Username, user.Password);
                // Reached only if the check above did not throw. From here on the context queries
                // as this user, which FindByIdentity relies on.
                _principalContext = new PrincipalContext(ContextType.Domain, Domain, user.Username, user.Password);
            }
            catch (LdapException e)
            {
                if (e.ErrorCode == 81)
                {
                    user.Message = "Authentication_Ldap_Unreachable";
                }
            }
            catch (Exception e)
            {
                string error = string.Format("Error during the authentification of the {0} on the domain {1}.", user.Username, Domain);
                Logger.GetLogger(this).Error(error, e);
            }

            return validateCredential;
        }

        /// <summary>
        /// Returns the cn of each group listed in the user's memberOf, binding as the user; an
        /// account the search cannot find yields an empty array.
        /// </summary>
        public virtual string[] GetGroups(AuthenticationUser user)
        {
            DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry("LDAP://" + Domain, user.Username, user.Password));
            // The username is escaped so that characters such as * or ( cannot change the filter.
            searcher.Filter = "(&(objectClass=user)(samAccountName=" + EscapeLdapFilterValue(user.Username) + "))";
            DirectoryEntry entry = searcher.FindOne()?.GetDirectoryEntry();

            if (entry == null)
            {
                return Array.Empty<string>();
            }

            entry.RefreshCache(new[] { "memberOf" });
            IList<string> groups = new List<string>();
            while (true)
            {
                PropertyValueCollection memberOfProperty = entry.Properties["memberOf"];
                foreach (string rawGroup in memberOfProperty)
                {
                    DirectoryEntry groupEntry = new DirectoryEntry("LDAP://" + Domain + "/" + rawGroup, user.Username, user.Password);
                    groupEntry.RefreshCache(new[] { "cn" });
                    string group = groupEntry.Properties["cn"]?.Value as string;
                    if (group != null && !string.IsNullOrWhiteSpace(group))
                    {
                        groups.Add(group);
                    }
                }
                // A page of exactly 1000 or 1500 values is taken as partial, and the next range is
                // requested from the count collected so far; for example, after 1500 names the
                // request is "memberOf;range=1500-*". The COM error named endOfPlage ends the
                // loop, while other COM errors are rethrown.
                if (memberOfProperty.Count == 1500 || memberOfProperty.Count == 1000) // Require to use range request to get all values
                {
                    try
                    {
                        entry.RefreshCache(new[] { $"memberOf;range={groups.Count}-*" });
                    }
                    catch (COMException comException)
                    {
                        const int endOfPlage = -2147016672;
                        if (comException.ErrorCode == endOfPlage)
                        {
                            break;
                        }

                        throw;
                    }
                }
                else
                {
                    break;
                }
            }

            return groups.ToArray();
        }

        public virtual DirectoryEntry GetDirectoryEntry(string ldapUserName)
        {
            DirectoryEntry directoryEntry = null;
            // Returns null unless the cached principal has exactly this account name, which ties
            // the result to the preceding FindByIdentity.
            if (_userPrincipal != null && _userPrincipal.SamAccountName == ldapUserName)
            {
                directoryEntry = _userPrincipal.GetUnderlyingObject() as DirectoryEntry;
            }

            return directoryEntry;
        }

        /// <summary>
        /// Escapes the characters that are special in LDAP filter values as a backslash plus two
        /// hex digits. It works one character at a time, so a backslash added here is never escaped
        /// again; for example "a*b(" becomes "a\2ab\28". Null and empty input are returned
        /// unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }
    }
}
