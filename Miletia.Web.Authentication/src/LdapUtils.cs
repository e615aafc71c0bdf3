/*
 * Wraps a domain PrincipalContext and remembers the last user principal found, so its methods are
 * meant to be called in order: ConnectToDomain, ValidateCredentials, FindByIdentity, then
 * GetGroups or GetDirectoryEntry for that same account name. Connection, lookup and credential
 * errors handled here are logged and turned into false or null. The public methods are virtual, so
 * LdapAuthentication can be given a substitute through SetLdapUtils.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;
using Miletia.Common.Logging;

namespace Miletia.Web.Authentication
{
    public class LdapUtils
    {
        /// <summary>
        /// LDAP result code for a server that is down; matching it lets the caller report the
        /// domain as unreachable instead of a bad password.
        /// </summary>
        private const int LdapServerDownErrorCode = 81;

        private PrincipalContext _principalContext;
        private UserPrincipal _userPrincipal;

        public string Domain { get; }

        public LdapUtils(string domain)
        {
            Domain = domain;
        }

        public virtual string FindByIdentity(string username)
        {
            try
            {
                // Stores the principal for the later GetGroups and GetDirectoryEntry calls; the
                // method returns its SAM account name, or null when no match or several matches
                // are found.
                _userPrincipal = UserPrincipal.FindByIdentity(_principalContext, username);
            }
            catch (MultipleMatchesException e)
            {
                _userPrincipal = null;
                var message = $"No information can be found in the LDAP for the user: {username}";
                Logger.GetLogger(this).Error(message, e);
            }
            return _userPrincipal?.SamAccountName;
        }

        public virtual bool ConnectToDomain()
        {
            // Connects only once; a failed attempt leaves the context null, so the next call tries
            // again.
            if (_principalContext == null)
            {
                try
                {
                    _principalContext = new PrincipalContext(ContextType.Domain, Domain);
                }
                catch (Exception e)
                {
                    var message = $"The domain {Domain} is unreachable.";
                    Logger.GetLogger(this).Error(message, e);
                }
            }
            return _principalContext != null;
        }

        public virtual bool ValidateCredentials(AuthenticationUser user)
        {
            var result = false;

            try
            {
                result = _principalContext.ValidateCredentials(user.Username, user.Password);

                // After the check, the context is rebuilt with the user's own credentials, so
                // later lookups run as that user.
                _principalContext = new PrincipalContext(ContextType.Domain, Domain, user.Username, user.Password);
            }
            catch (LdapException e)
            {
                if (e.ErrorCode == LdapServerDownErrorCode)
                {
                    user.Message = "Authentication_Ldap_Unreachable";
                }
            }
            catch (Exception e)
            {
                var message = $"Error during the authentification of the {user.Username} on the domain {Domain}.";
                Logger.GetLogger(this).Error(message, e);
            }
            return result;
        }

        public virtual string[] GetGroups(string ldapUserName)
        {
            string[] result = null;
            // Answers only for the principal last found by FindByIdentity; any other name yields
            // null.
            if (_userPrincipal != null && _userPrincipal.SamAccountName == ldapUserName)
            {
                result = _userPrincipal.GetGroups(_principalContext).Select(x => x.Name).ToArray();
            }
            return result;
        }

        public virtual DirectoryEntry GetDirectoryEntry(string ldapUserName)
        {
            DirectoryEntry result = null;
            if (_userPrincipal != null && _userPrincipal.SamAccountName == ldapUserName)
            {
                result = _userPrincipal.GetUnderlyingObject() as DirectoryEntry;
            }
            return result;
        }
    }
}
