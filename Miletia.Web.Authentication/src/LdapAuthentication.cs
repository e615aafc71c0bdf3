/*
 * Authenticates a manager login against either the local user table or an LDAP domain, picking the
 * path from the origin stored for the username. IsValid reloads settings, reads the origin, and
 * hands off to IsLocalUserValid or IsLdapUserValid, each of which returns a new AuthenticationUser
 * carrying IsAuthenticated, PasswordError and a message key. The LDAP path calls LdapUtils in a
 * fixed order (connect, validate credentials, find the user, then read groups or the directory
 * entry) because LdapUtils keeps the found principal between calls. A domain user who passes the
 * group check but has no local row is created from directory attributes and default settings.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Miletia.AccountEngine;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.WebManager;
using Miletia.Dao.Wrapper;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Web.Authentication
{
    [Obfuscation(Feature = "Apply to member domain when field and private: renaming", Exclude = true)]
    [Obfuscation(Feature = "Apply to member principalContext when field and private: renaming", Exclude = true)]
    [Obfuscation(Feature = "Apply to member factory when field and private: renaming", Exclude = true)]
    public class LdapAuthentication : IAuthentication
    {
        private LdapUtils _ldapUtils;
        private DaoFactory factory;

        /// <summary>
        /// These settings are filled by ReloadConfiguration and keep their false or null defaults
        /// while no configuration object is set.
        /// </summary>
        private bool authenticationGroupEnable;
        private bool authenticationCreateAccount;
        private string groupsConfig;

        private IWrapperDaoManagerConfiguration managerConfiguration;

        /// <summary>
        /// The public constructor runs this first, while managerConfiguration is still null, so
        /// ReloadConfiguration leaves the settings at their defaults until IsValid runs it again.
        /// </summary>
        private LdapAuthentication()
        {
            factory = new DaoFactory();

            ReloadConfiguration();
        }

        /// <summary>
        /// The server string becomes the domain name that LdapUtils connects to and reports in log
        /// messages.
        /// </summary>
        public LdapAuthentication(string server) : this()
        {
            _ldapUtils = new LdapUtils(server);
            managerConfiguration = new WrapperDaoManagerConfiguration();
        }

        public bool ConnectToDomain()
        {
            return _ldapUtils.ConnectToDomain();
        }

        /// <summary>
        /// Group checking is on only for the exact text "True", and automatic activation of new
        /// domain accounts only for "1"; any other value, including a missing one, turns the option
        /// off. The group list is kept raw and split on ';' where it is used.
        /// </summary>
        private void ReloadConfiguration()
        {
            if (managerConfiguration != null)
            {
                authenticationGroupEnable = managerConfiguration.GetConfig("authentication_group_enable") == "True";
                authenticationCreateAccount = managerConfiguration.GetConfig("authentication_create_account") == "1";            
                groupsConfig = managerConfiguration.GetConfig("authentication_group_access");
            }
        }
        
        /// <summary>
        /// Works on a copy of the input's name and password, so the branches below set their
        /// outcome on that copy; LdapUtils.ValidateCredentials may still write a message onto the
        /// input object itself.
        /// </summary>
        private AuthenticationUser IsLdapUserValid(AuthenticationUser user)
        {
            var authenticationUser = new AuthenticationUser
            {
                Username = user.Username,
                Password = user.Password,
                PasswordError = false
            };
            if (ConnectToDomain())
            {
                if (_ldapUtils.ValidateCredentials(user))
                {
                    var userInldap = _ldapUtils.FindByIdentity(user.Username);

                    if (userInldap != null)
                    {
                        // With group checking off, every validated domain user is granted; with it
                        // on, the user starts ungranted and must share at least one group name
                        // with the configured list.
                        var isGrantedUser = !authenticationGroupEnable;

                        if (authenticationGroupEnable)
                        {
                            // Matching is exact and case-sensitive: with "Managers;Ops"
                            // configured, a user whose only group is "ops" is refused.
                            var groupsConfigArray = groupsConfig.Split(';');
                            var userGroups = _ldapUtils.GetGroups(userInldap);

                            // The loop stops at the first matching group.
                            for (var userIndex = 0; userIndex < userGroups.Length && !isGrantedUser; userIndex++)
                                isGrantedUser = groupsConfigArray.Contains(userGroups[userIndex]);
                        }
                        else
                        {
                            Logger.GetLogger(this).Info("The authentication by group is disabled, all LDAP users are allowed to access to the manager.");
                        }

                        if (isGrantedUser)
                        {
                            // The final decision rests on the local account: an existing row's
                            // IsActivate, or the activation flag given to a newly created one.
                            authenticationUser.IsAuthenticated = AllowLdapUserConnection(userInldap);
                            if (!authenticationUser.IsAuthenticated)
                                authenticationUser.Message = "Authentication_User_NotActivated";
                        }
                        else
                        {
                            Logger.GetLogger(this).Warn("The user {0} is not allowed to access to the manager.", user.Username);
                            authenticationUser.IsAuthenticated = false;
                            authenticationUser.Message = "Authentication_Ldap_NotAllowed";
                        }
                    }
                    else
                    {
                        Logger.GetLogger(this).Error("The user {0} can't be found on the domain {1}.", user.Username, _ldapUtils.Domain);
                        authenticationUser.IsAuthenticated = false;
                        authenticationUser.Message = "Authentication_Ldap_NotFound";
                    }
                }
                else
                {
                    Logger.GetLogger(this).Error("The user {0} can't be authenticate on the domain {1}.", user.Username, _ldapUtils.Domain);
                    authenticationUser.IsAuthenticated = false;
                    // This is the only LDAP branch that sets PasswordError, so the caller can tell
                    // a wrong password apart from a refused, missing or unreachable user.
                    authenticationUser.PasswordError = true;
                    if (string.IsNullOrEmpty(authenticationUser.Message))
                        authenticationUser.Message = "Authentication_Ldap_BadPassword";
                }
            }
            else
            {
                Logger.GetLogger(this).Error("The user {0} can't be authenticate on the domain {1}, as the domain {1} is unreachable.", user.Username, _ldapUtils.Domain);
                authenticationUser.IsAuthenticated = false;
                authenticationUser.Message = "Authentication_Ldap_Unreachable";
            }
            return authenticationUser;
        }

        /// <summary>
        /// Checks the password against the stored hash and, for an active user whose hash is in an
        /// older format, rehashes the supplied password and saves it in the same session before
        /// reporting success.
        /// </summary>
        private AuthenticationUser IsLocalUserValid(AuthenticationUser user)
        {
            var authenticationUser = new AuthenticationUser
            {
                Username = user.Username,
                Password = user.Password,
                PasswordError = false
            };
            var transaction = factory.CreateDaoTransaction();
            var daoUser = factory.CreateDaoUser(transaction);
            var userOrigin = daoUser.GetOrigin(user.Username);
            var userPoco = daoUser.GetByName(user.Username);
            // A missing user and a wrong password both leave isValid false and end with the same
            // Authentication_Sql_NotValid message.
            var isValid = userPoco != null && AccountManager.VerifyPassword(user.Password, userPoco.Password);
   
            authenticationUser.IsAuthenticated = false;
            // A correct password alone is not enough; the stored origin must also be Local.
            if (userOrigin == UserPoco.UserOrigin.Local && isValid)
            {
                var isActivated = userPoco.IsActivate;
                if (isActivated && AccountManager.IsOldPasswordHash(userPoco.Password))
                {
                    userPoco.Password = AccountManager.HashPassword(user.Password);
                    // The session serves the lookups above; it is made writable and a transaction
                    // is begun only when a rehashed password has to be saved.
                    transaction.IsReadOnly = false;
                    transaction.Begin(false);
                    daoUser.SaveOrUpdate(userPoco);
                    transaction.Commit();
                }
                if (isActivated)
                {
                    Logger.GetLogger(this).Info("User {0} is authenticate", user.Username);
                    authenticationUser.IsAuthenticated = true;
                }
                else
                {
                    Logger.GetLogger(this).Debug("User is not activated");
                    authenticationUser.Message = "Authentication_User_NotActivated";
                }
            }
            else
            {
                Logger.GetLogger(this).Debug("User or password is incorrect");
                authenticationUser.PasswordError = true;
                authenticationUser.Message = "Authentication_Sql_NotValid";
            }
            transaction.CloseSession();
            return authenticationUser;
        }

        /// <summary>
        /// Reloads settings on every call, so configuration changes take effect without building a
        /// new instance.
        /// </summary>
        public AuthenticationUser IsValid(AuthenticationUser user)
        {
            ReloadConfiguration();
            AuthenticationUser authenticationUser;

            var transaction = factory.CreateDaoTransaction();
            var userOrigin = factory.CreateDaoUser(transaction).GetOrigin(user.Username);

            switch (userOrigin)
            {
                // Both None and AD origins go to the domain check, where a user without a local
                // row can be created.
                case UserPoco.UserOrigin.None:
                case UserPoco.UserOrigin.AD:
                    authenticationUser = IsLdapUserValid(user);
                    break;
                case UserPoco.UserOrigin.Local:
                    authenticationUser = IsLocalUserValid(user);
                    break;
                // Any other origin returns the caller's own object, marked with a password error,
                // without contacting the domain.
                default:
                    // User not found
                    authenticationUser = user;
                    authenticationUser.PasswordError = true;
                    authenticationUser.Message = "Authentication_Sql_NotValid";
                    break;
            }
            transaction.CloseSession();
            return authenticationUser;
        }

        /// <summary>
        /// Runs in one transaction: an existing user's IsActivate decides; otherwise CreateUser
        /// builds a row from the directory, which is saved and whose activation flag is returned.
        /// If CreateUser returns null, nothing is saved and the login is refused.
        /// </summary>
        private bool AllowLdapUserConnection(string ldapUserName)
        {
            var result = false;
            var transaction = factory.CreateDaoTransaction();
            var daoUser = factory.CreateDaoUser(transaction);

            transaction.Begin(false);
            if (daoUser.IsValidUser(ldapUserName))
            {
                result = daoUser.GetByName(ldapUserName).IsActivate;
            }
            else
            {
                var user = CreateUser(ldapUserName, authenticationCreateAccount, transaction);
                if (user != null)
                {
                    daoUser.SaveOrUpdate(user);
                    result = user.IsActivate;
                }
            }
            transaction.Commit();
            transaction.CloseSession();

            return result;
        }

        /// <summary>
        /// Builds but does not save a domain-origin user from the principal LdapUtils found
        /// earlier, so it must follow FindByIdentity for the same name or the entry is null and no
        /// user is made.
        /// </summary>
        private UserPoco CreateUser(string ldapUserName, bool isActivated, DaoTransaction transaction)
        {
            UserPoco user = null;

            var entry = _ldapUtils.GetDirectoryEntry(ldapUserName);
            if (entry != null)
            {
                var daoUserProfile = factory.CreateDaoUserProfile(transaction);
                var daoGroupManual = factory.CreateDaoGroupManual(transaction);

                var profile = managerConfiguration.GetConfig("default_ad_profile");
                var groups = managerConfiguration.GetConfig("default_ad_groups");

                // A superadmin profile needs no group list and receives the root group and the
                // unassigned flag; any other profile needs both settings non-empty, otherwise null
                // is returned and no account is made.
                var isSuperAdmin = profile == "superadmin";

                // The && binds before ||, so the test reads (profile and groups both set) or
                // superadmin.
                if (!string.IsNullOrWhiteSpace(profile) && !string.IsNullOrWhiteSpace(groups) || isSuperAdmin)
                {
                    var newGroups = new List<GroupManual>();

                    bool isTvOtherAgent;

                    if (isSuperAdmin)
                    {
                        var rootGroupManual = daoGroupManual.GetRootGroup();
                        newGroups.Add(rootGroupManual);
                        isTvOtherAgent = true;
                    }
                    else
                    {
                        // The groups setting is a ';' list; the name tvOtherAgents sets
                        // HasUnassigned, and GetGroupsGranted fills newGroups from the list.
                        var groupList = groups.Split(';');
                        isTvOtherAgent = groupList.Contains("tvOtherAgents");
                        daoGroupManual.GetGroupsGranted(groupList, newGroups);
                    }

                    var pocoProfile = daoUserProfile.GetByName(profile);

                    // Directory attributes go through string interpolation, so an attribute with
                    // no value becomes an empty string rather than null.
                    user = new UserPoco
                    {
                        Login = ldapUserName,
                        Lastname = $"{entry.Properties["sn"].Value}",
                        Firstname = $"{entry.Properties["givenName"].Value}",
                        Email = $"{entry.Properties["mail"].Value}",
                        Origin = UserPoco.UserOrigin.AD,
                        IsActivate = isActivated,
                        Profile = pocoProfile,
                        HasUnassigned = isTvOtherAgent,
                        GroupsGranted = newGroups,
                        Roles = new List<RolePoco>(pocoProfile.Roles) //clone
                    };
                }
            }
            else
            {
                Logger.GetLogger(this).Warn("No information can be found in the LDAP for the user: {0}", ldapUserName);
            }
            return user;
        }

        public bool IsAdministrator(AuthenticationUser user)
        {
            return true;
        }

        /// <summary>
        /// Returns the MD5 digest of the UTF-8 bytes as 32 uppercase hex characters, two per byte
        /// from the "X2" format.
        /// </summary>
        private static string Md5Encrypt(string data)
        {
            var md5Hasher = new MD5CryptoServiceProvider();

            var encryptedBytes = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(data));

            var stringBuilder = new StringBuilder();
            for (var i = 0; i < encryptedBytes.Length; i++)
            {
                stringBuilder.Append(encryptedBytes[i].ToString("X2"));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Set the WrapperDaoManagerConfiguration instance
        /// </summary>
        public void SetManagerConfiguration(IWrapperDaoManagerConfiguration managerConfiguration)
        {
            this.managerConfiguration = managerConfiguration;
        }

        /// <summary>
        /// These setters replace collaborators after construction; the factory and LdapUtils set
        /// here are the ones every later check uses.
        /// </summary>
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
