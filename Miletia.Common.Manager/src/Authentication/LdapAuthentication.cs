/*
 * Authenticates a manager login against the domain or, for locally stored accounts, hands it to
 * SqlAuthentication, choosing the path from the origin recorded for the username. IsValid reloads
 * the settings and looks up the origin. For domain or unknown users it runs IsLdapUserValid, which
 * connects, checks the password, resolves the account name, optionally checks group membership,
 * and then makes sure an activated database user exists. LdapUtils keeps the connection and the
 * found user between these calls, so its methods must run in that order. A domain user with no
 * database row is created on first login from directory attributes and the configured default
 * profile and groups.
 */
using Miletia.AccountEngine;
using Miletia.Dao;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Wrapper;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reflection;
using System.DirectoryServices.Protocols;
using System.Runtime.Remoting.Messaging;

namespace Miletia.Common.Manager.Authentication
{
    [Obfuscation(Feature = "Apply to member principalContext when field and private: renaming", Exclude = true)]
    [Obfuscation(Feature = "Apply to member factory when field and private: renaming", Exclude = true)]
    [Obfuscation(Feature = "Apply to member domain when field and private: renaming", Exclude = true)]
    public class LdapAuthentication : IAuthentication
    {
        /// <summary>
        /// Holds state between calls: ValidateCredentials rebinds its context to the user, and
        /// FindByIdentity caches the user that CreateUser later reads through GetDirectoryEntry.
        /// </summary>
        private LdapUtils _ldapUtils;
        private readonly ILogger _logger;
        private DaoFactory factory;
        /// <summary>
        /// These three settings are filled by ReloadConfiguration and keep their previous values
        /// whenever managerConfiguration is null.
        /// </summary>
        private bool authenticationGroupEnable;
        private bool authenticationCreateAccount;
        /// <summary>
        /// Semicolon-separated list of group names; a user passes the group check when any entry
        /// equals one of the cn values returned by LdapUtils.GetGroups.
        /// </summary>
        private string groupsConfig;
        private IWrapperDaoManagerConfiguration managerConfiguration;

        private LdapAuthentication()
        {
            _logger = Miletia.Common.Logging.Logger.GetLogger(this);
            factory = new DaoFactory();
            // managerConfiguration is still null here, because the public constructor assigns it
            // only after this() returns, so this call reads nothing; IsValid reloads before each
            // check.
            ReloadConfiguration();
        }

        public LdapAuthentication(string server) : this()
        {
            _ldapUtils = new LdapUtils(server);
            managerConfiguration = new WrapperDaoManagerConfiguration();
        }


        public bool ConnectToDomain()
        {
            return _ldapUtils.ConnectToDomain();
        }

        private void ReloadConfiguration()
        {
            if (managerConfiguration == null)
            {
                return;
            }

            // The comparisons are exact and case-sensitive: only "True" enables the group check,
            // so "true" or "1" leave it off, while account creation needs "1". Because this runs
            // at each IsValid, changed values take effect on the next login.
            authenticationGroupEnable = managerConfiguration.GetConfig("authentication_group_enable") == "True";
            authenticationCreateAccount = managerConfiguration.GetConfig("authentication_create_account") == "1";
            groupsConfig = managerConfiguration.GetConfig("authentication_group_access");
        }

        /// <summary>
        /// Runs the domain checks in a fixed order and stops at the first failure, returning a new
        /// result from one of the helpers below. Every failure keeps Username and Password but sets
        /// IsAuthenticated false and a message key.
        /// </summary>
        private AuthenticationUser IsLdapUserValid(AuthenticationUser user)
        {
            bool isConnected = ConnectToDomain();
            if (!isConnected)
            {
                return UnreachableDomain(user);
            }
            // Besides checking the password, this rebinds the LdapUtils context with the user's
            // credentials, so the lookup below runs as that user.
            bool isAuthenticate = _ldapUtils.ValidateCredentials(user);
            if (!isAuthenticate)
            {
                return InvalidCredentials(user);
            }

            // The sAMAccountName returned here, not the name as typed, is what gets looked up and
            // stored in the database. The lookup also caches the principal that CreateUser needs.
            string ldapUserName = _ldapUtils.FindByIdentity(user.Username);
            if (string.IsNullOrWhiteSpace(ldapUserName))
            {
                return UserNotFound(user);
            }

            bool hasAccessGranted;
            if (authenticationGroupEnable)
            {
                // Check if the user have the right to connect to the manager tool
                string[] groups = groupsConfig.Split(';');
                // Example: with groupsConfig "Admins;Support" and user groups ["Users",
                // "Support"], Support matches and access is granted. Matching is exact and
                // case-sensitive, and an empty array from GetGroups always denies.
                string[] userGroups = _ldapUtils.GetGroups(user);
                hasAccessGranted = groups.Any(x => userGroups.Contains(x));
            }
            else
            {
                _logger.Info("The authentication by group is disabled, all LDAP users are allowed to access to the manager.");
                hasAccessGranted = true;
            }

            if (!hasAccessGranted)
            {
                return UserNotAllowed(user);
            }

            // Check if the user has an account on the manager bdd, if not create it
            bool isActivated = AllowLdapUserConnection(ldapUserName);
            // False both when an existing row is deactivated and when no row existed and none
            // could be created, or one was created inactive.
            if (!isActivated)
            {
                return UserNotActivated(user);
            }

            // Success returns a fresh object with no Message.
            return new AuthenticationUser
            {
                Username = user.Username,
                Password = user.Password,
                PasswordError = false,
                IsAuthenticated = true
            };
        }

        private AuthenticationUser UserNotActivated(AuthenticationUser user)
        {
            _logger.Warn("The user " + user.Username + " is not activated on the manager.");
            return new AuthenticationUser
            {
                Username = user.Username,
                Password = user.Password,
                PasswordError = false,
                IsAuthenticated = false,
                Message = "Authentication_User_NotActivated"
            };
        }

        private AuthenticationUser UserNotAllowed(AuthenticationUser user)
        {
            _logger.Warn("The user " + user.Username + " is not allowed to access to the manager.");
            return new AuthenticationUser
            {
                Username = user.Username,
                Password = user.Password,
                PasswordError = false,
                IsAuthenticated = false,
                Message = "Authentication_Ldap_NotAllowed"
            };
        }

        private AuthenticationUser UserNotFound(AuthenticationUser user)
        {
            _logger.Error("The user " + user.Username + " can't be found on the domain " + _ldapUtils.Domain + ".");
            return new AuthenticationUser
            {
                Username = user.Username,
                Password = user.Password,
                PasswordError = false,
                IsAuthenticated = false,
                Message = "Authentication_Ldap_NotFound"
            };
        }

        /// <summary>
        /// PasswordError is true only on this path. A message already set on the input by
        /// LdapUtils.ValidateCredentials, such as the unreachable key for LDAP error code 81, wins
        /// over the bad-password key.
        /// </summary>
        private AuthenticationUser InvalidCredentials(AuthenticationUser user)
        {
            _logger.Error("The user " + user.Username + " can't be authenticate on the domain " + _ldapUtils.Domain + ".");
            return new AuthenticationUser
            {
                Username = user.Username,
                Password = user.Password,
                PasswordError = true,
                IsAuthenticated = false,
                Message = string.IsNullOrWhiteSpace(user.Message) ? "Authentication_Ldap_BadPassword" : user.Message
            };
        }

        private AuthenticationUser UnreachableDomain(AuthenticationUser user)
        {
            _logger.Error("The user " + user.Username + " can't be authenticate, the domain " + _ldapUtils.Domain + " is unreachable.");
            return new AuthenticationUser
            {
                Username = user.Username,
                Password = user.Password,
                PasswordError = false,
                IsAuthenticated = false,
                Message = "Authentication_Ldap_Unreachable"
            };
        }

        /// <summary>
        /// The transaction here serves only the origin lookup and is closed before returning; the
        /// LDAP path opens its own in AllowLdapUserConnection.
        /// </summary>
        public AuthenticationUser IsValid(AuthenticationUser user)
        {
            ReloadConfiguration();
            AuthenticationUser authenticationUser;
            DaoTransaction transaction = factory.CreateDaoTransaction();
            DaoUser daoUser = factory.CreateDaoUser(transaction);
            UserPoco.UserOrigin userOrigin = daoUser.GetOrigin(user.Username);

            switch (userOrigin)
            {
                // A username unknown to the database (None) is treated like a domain user, which
                // is what lets first-time domain users be created.
                case UserPoco.UserOrigin.None:
                case UserPoco.UserOrigin.AD:
                    authenticationUser = IsLdapUserValid(user);
                    break;
                case UserPoco.UserOrigin.Local:
                    authenticationUser = new SqlAuthentication().IsValid(user);
                    break;
                // Any other origin changes and returns the caller's own object instead of a copy,
                // setting PasswordError and the SQL invalid-credentials message; IsAuthenticated
                // is left as the caller set it.
                default:
                    authenticationUser = user;
                    authenticationUser.PasswordError = true;
                    authenticationUser.Message = "Authentication_Sql_NotValid";
                    break;
            }

            transaction.CloseSession();
            return authenticationUser;
        }

        /// <summary>
        /// For an existing user this returns the stored activation flag. For an unknown one it
        /// builds a row through CreateUser, saves it, and returns the flag it was created with,
        /// which is the authentication_create_account setting.
        /// </summary>
        private bool AllowLdapUserConnection(string ldapUserName)
        {
            bool isActivated = false;
            DaoTransaction transaction = factory.CreateDaoTransaction();
            DaoUser daoUser = factory.CreateDaoUser(transaction);
            transaction.Begin(false);
            bool isValidUser = daoUser.IsValidUser(ldapUserName);
            if (isValidUser)
            {
                isActivated = daoUser.GetByName(ldapUserName).IsActivate;
            }
            else
            {
                // A null result, from a missing directory entry or missing defaults, leaves
                // isActivated false and saves nothing.
                UserPoco poco = CreateUser(ldapUserName, authenticationCreateAccount, transaction);
                if (poco != null)
                {
                    daoUser.SaveOrUpdate(poco);
                    isActivated = poco.IsActivate;
                }
            }
            // Commit runs on every path, including when the user already existed and nothing was
            // written.
            transaction.Commit();
            transaction.CloseSession();
            return isActivated;
        }

        /// <summary>
        /// Builds, but does not save, a user from the cached directory entry and the
        /// default_ad_profile and default_ad_groups settings; the caller saves it within the
        /// transaction passed here.
        /// </summary>
        private UserPoco CreateUser(string ldapUserName, bool isActivated, DaoTransaction transaction)
        {
            // Non-null only when FindByIdentity, earlier in this login, cached the principal with
            // this same account name.
            DirectoryEntry directoryEntry = _ldapUtils.GetDirectoryEntry(ldapUserName);
            if (directoryEntry == null)
            {
                _logger.Warn("No information can be found in the AD for the user: " + ldapUserName);
                return null;
            }

            DaoUserProfile daoUserProfile = factory.CreateDaoUserProfile(transaction);
            DaoGroupManual daoGroupManual = factory.CreateDaoGroupManual(transaction);
            string defaultUserProfile = managerConfiguration.GetConfig("default_ad_profile");
            string defaultAdGroups = managerConfiguration.GetConfig("default_ad_groups");
            bool isSuperAdmin = defaultUserProfile == "superadmin";
            // && binds tighter than ||, so a profile is always required but groups are required
            // only when the profile is not superadmin. For example, profile "superadmin" with
            // empty groups passes, while profile "agent" with empty groups is refused.
            if (string.IsNullOrWhiteSpace(defaultUserProfile) || string.IsNullOrWhiteSpace(defaultAdGroups) && !isSuperAdmin)
            {
                _logger.Warn("No default profile or group configured to create AD user: " + ldapUserName);
                return null;
            }

            IList<GroupManual> grantedGroups = new List<GroupManual>();
            bool hasUnassigned;
            // A superadmin gets the root group and HasUnassigned. Others get the groups found for
            // the configured names, and HasUnassigned only when the list holds the exact entry
            // "tvOtherAgents".
            if (isSuperAdmin)
            {
                GroupManual rootGroup = daoGroupManual.GetRootGroup();
                grantedGroups.Add(rootGroup);
                hasUnassigned = true;
            }
            else
            {
                string[] groups = defaultAdGroups.Split(';');
                hasUnassigned = groups.Contains("tvOtherAgents");
                daoGroupManual.GetGroupsGranted(groups, grantedGroups);
            }
            
            // The user's Roles below are copied from this profile into a new list.
            UserProfilePoco userProfile = daoUserProfile.GetByName(defaultUserProfile);
            
            UserPoco userPoco = new UserPoco
            {
                Login = ldapUserName,
                Lastname = directoryEntry.Properties["sn"]?.Value as string,
                Firstname = directoryEntry.Properties["givenName"]?.Value as string,
                Email = directoryEntry.Properties["mail"]?.Value as string,
                Origin = UserPoco.UserOrigin.AD,
                IsActivate = isActivated,
                Profile = userProfile,
                HasUnassigned = hasUnassigned,
                GroupsGranted = grantedGroups,
                Roles = new List<RolePoco>(userProfile.Roles)
            };
            return userPoco;
        }
        /// <summary>
        /// These setters replace the collaborators set by the constructors. A new configuration is
        /// read at the next IsValid, because ReloadConfiguration runs there.
        /// </summary>
        public void SetManagerConfiguration(IWrapperDaoManagerConfiguration managerConfiguration)
        {
            this.managerConfiguration = managerConfiguration;
        }

        public void SetDaoFactory(DaoFactory daoFactory)
        {
            factory = daoFactory;
        }

        public void SetLdapUtils(LdapUtils ldapUtils)
        {
            _ldapUtils = ldapUtils;
        }
    }
}
