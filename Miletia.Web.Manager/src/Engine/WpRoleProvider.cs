/*
 * Connects the manager's roles to the ASP.NET role API. A single DaoFactory, made in the
 * constructor, serves every call. Each method makes its own transaction, creates only the user
 * and/or role DAO it needs, and begins the transaction. It then delegates to an AccountManager
 * built from those DAOs, passing null for the one it does not need, and finally commits and closes
 * the session.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Web.Security;
using Miletia.AccountEngine;
using Miletia.Dao;

namespace Miletia.Web.Manager.Engine
{
    public class WpRoleProvider : RoleProvider
    {
        /// <summary>
        /// Shared by all calls; each call asks it for a fresh DaoTransaction, so the factory is the
        /// only state kept between calls.
        /// </summary>
        private readonly DaoFactory factory;

        public override string ApplicationName
        {
            get { return "MileTia Manager"; }
            // The name is fixed and is the same as the membership provider's; setting it throws.
            set { throw new NotSupportedException(); }
        }

        public WpRoleProvider()
        {
            factory = new DaoFactory();
        }

        /// <summary>
        /// Initializes the WpRoleProvider.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            // Follows the same rules as the membership provider: a null config throws, an empty
            // name becomes ApplicationName, and a blank description is removed before the new one
            // is added, since Add would append to the old value.
            if (config == null)
                throw new ArgumentNullException("config");

            if (name.Length == 0)
                name = this.ApplicationName;

            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", "MileTia Role provider");
            }

            // Initialize the abstract base class.
            base.Initialize(name, config);
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            // The DAOs are created from the transaction before Begin, and like the other methods
            // this one ends with Commit and then CloseSession, in that order.
            DaoTransaction transaction = factory.CreateDaoTransaction();
            var daoUser = factory.CreateDaoUser(transaction);
            transaction.Begin(false);
            // Only the user DAO is supplied; the role DAO argument is null.
            bool isInRole = new AccountManager(daoUser, null).IsUserInRole(username, roleName);
            transaction.Commit();
            transaction.CloseSession();
            return isInRole;
        }

        public override string[] GetRolesForUser(string username)
        {
            DaoTransaction transaction = factory.CreateDaoTransaction();
            transaction.Begin(false);
            // Here the user DAO is created after Begin and asked directly for the roles, without
            // going through an AccountManager.
            string[] userRoles = factory.CreateDaoUser(transaction).GetUserRoles(username);
            transaction.Commit();
            transaction.CloseSession();
            return userRoles;
        }

        public override void CreateRole(string roleName)
        {
            DaoTransaction transaction = factory.CreateDaoTransaction();
            var daoRole = factory.CreateDaoRole(transaction);
            transaction.Begin(false);
            new AccountManager(null, daoRole).CreateRole(roleName);
            transaction.Commit();
            transaction.CloseSession();
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            bool result = true;

            DaoTransaction transaction = factory.CreateDaoTransaction();
            var daoRole = factory.CreateDaoRole(transaction);
            transaction.Begin(false);

            try
            {
                // Any exception is rethrown as a ProviderException carrying only the original
                // message; Commit and CloseSession below are then skipped.
                result = new AccountManager(null, daoRole).DeleteRole(roleName, throwOnPopulatedRole);
            }
            catch (Exception e)
            {
                throw new ProviderException(e.Message);
            }

            transaction.Commit();
            transaction.CloseSession();

            return result;
        }

        public override bool RoleExists(string roleName)
        {
            DaoTransaction transaction = factory.CreateDaoTransaction();
            var daoRole = factory.CreateDaoRole(transaction);
            transaction.Begin(false);
            bool roleExist = new AccountManager(null, daoRole).RoleExists(roleName);
            transaction.Commit();
            transaction.CloseSession();
            return roleExist;
        }

        /// <summary>
        /// Both DAOs come from the same transaction, and the changes are committed by one Commit
        /// after AccountManager returns.
        /// </summary>
        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            DaoTransaction transaction = factory.CreateDaoTransaction();
            var daoUser = factory.CreateDaoUser(transaction);
            var daoRole = factory.CreateDaoRole(transaction);
            transaction.Begin(false);
            new AccountManager(daoUser, daoRole).AddUsersToRoles(usernames, roleNames);
            transaction.Commit();
            transaction.CloseSession();
        }

        /// <summary>
        /// Mirrors AddUsersToRoles, using the same two DAOs and a single commit.
        /// </summary>
        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            DaoTransaction transaction = factory.CreateDaoTransaction();
            var daoUser = factory.CreateDaoUser(transaction);
            var daoRole = factory.CreateDaoRole(transaction);
            transaction.Begin(false);
            new AccountManager(daoUser, daoRole).RemoveUsersFromRoles(usernames, roleNames);
            transaction.Commit();
            transaction.CloseSession();
        }

        /// <summary>
        /// The lookup goes through the role DAO only; no user DAO is created.
        /// </summary>
        public override string[] GetUsersInRole(string roleName)
        {
            DaoTransaction transaction = factory.CreateDaoTransaction();
            var daoRole = factory.CreateDaoRole(transaction);
            transaction.Begin(false);
            string[] usersInRole = new AccountManager(null, daoRole).GetUsersInRole(roleName);
            transaction.Commit();
            transaction.CloseSession();
            return usersInRole;
        }

        public override string[] GetAllRoles()
        {
            DaoTransaction transaction = factory.CreateDaoTransaction();
            var daoRole = factory.CreateDaoRole(transaction);
            transaction.Begin(false);
            string[] roles = new AccountManager(null, daoRole).GetAllRoles();
            transaction.Commit();
            transaction.CloseSession();
            return roles;
        }

        /// <summary>
        /// Unlike GetUsersInRole, this search goes through the user DAO, with the role DAO left
        /// null.
        /// </summary>
        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            DaoTransaction transaction = factory.CreateDaoTransaction();
            var daoUser = factory.CreateDaoUser(transaction);
            transaction.Begin(false);
            var values = new AccountManager(daoUser, null).FindUsersInRole(roleName, usernameToMatch);
            transaction.Commit();
            transaction.CloseSession();
            return values;
        }
    }
}
