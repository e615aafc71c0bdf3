/*
 * Checks a username and password against the stored user record and returns a new
 * AuthenticationUser that describes the outcome. IsValid opens a DAO transaction, loads the user
 * by name and verifies the password with AccountManager. When the stored hash is in the old format
 * and matches, it is replaced with a fresh hash in the same transaction. Acceptance also requires
 * an origin of 0 and an activated account; otherwise a message key explains the rejection.
 */
using Miletia.Dao;
using Miletia.Dao.Exceptions;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Engine;
using Miletia.Common.Logging;
using Miletia.AccountEngine;
using Miletia.Web.Authentication;

namespace Miletia.Web.Manager.Engine
{
    public class SqlAuthentication : IAuthentication
    {
        private readonly DaoFactory factory;

        public SqlAuthentication()
        {
            factory = new DaoFactory();
        }

        public AuthenticationUser IsValid(AuthenticationUser user)
        {
            // A fresh object is returned, so the caller's input object is not modified;
            // PasswordError starts false and is set only on rejection.
            var infos = new AuthenticationUser();
            {
                infos.Username = user.Username;
                infos.Password = user.Password;
                infos.PasswordError = false;
            }

            var transaction = factory.CreateDaoTransaction();
            var daoUser = factory.CreateDaoUser(transaction);
            var userFromDatabase = daoUser.GetByName(user.Username);
            // -1 stands for a missing user, so an unknown name always falls into the rejection
            // branch below.
            var origine = userFromDatabase != null ? (int)userFromDatabase.Origin : -1;
            bool accepted = false;

            if (userFromDatabase is object && !AccountManager.IsOldPasswordHash(userFromDatabase.Password) && AccountManager.VerifyPassword(user.Password, userFromDatabase.Password))
            {
                accepted = true;
            }
            else if (userFromDatabase is object && AccountManager.IsOldPasswordHash(userFromDatabase.Password) && AccountManager.VerifyPassword(user.Password, userFromDatabase.Password))
            {
                accepted = true;
                // The password is rehashed with the current scheme; the write transaction is begun
                // here and committed by the Commit at the end.
                userFromDatabase.Password = AccountManager.HashPassword(user.Password);
                transaction.IsReadOnly = false;
                transaction.Begin(false);
                daoUser.SaveOrUpdate(userFromDatabase);
            }

            infos.IsAuthenticated = false;

            if (origine == 0 && accepted)
            {
                if (userFromDatabase.IsActivate)
                {
                    Logger.GetLogger(this).Info("User {0} is authenticate", user.Username);
                    // The stored Login replaces the typed name in the result.
                    infos.Username = userFromDatabase.Login;
                    infos.IsAuthenticated = true;
                }
                else
                {
                    Logger.GetLogger(this).Debug("User is not activated");
                    infos.Message = "Authentication_User_NotActivated";
                }
            }
            else
            {                
                Logger.GetLogger(this).Debug("User or password is incorrect");
                infos.PasswordError = true;
                infos.Message = "Authentication_Sql_NotValid";
            }
            transaction.Commit();
            transaction.CloseSession();

            return infos;
        }
        public bool IsAdministrator(AuthenticationUser user)
        {
            return true;
        }
    }
}
