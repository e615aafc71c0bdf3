/*
 * Checks a username and password against the stored user record and reports success only for an
 * activated user whose origin converts to 0. The stored password is verified in one of two
 * branches chosen by hash format. A match against an old-format hash is rehashed and saved in the
 * same transaction, which is committed on every path.
 */
using Miletia.AccountEngine;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Common.Manager.Authentication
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
            AuthenticationUser authenticationUser = new AuthenticationUser
            {
                Username = user.Username,
                Password = user.Password,
                PasswordError = false
            };

            // Instancie un accès à la couche data
            DaoTransaction transaction = factory.CreateDaoTransaction();
            DaoUser daoUser = factory.CreateDaoUser(transaction);
            UserPoco userPoco = daoUser.GetByName(user.Username);

            // A missing user gets -1, so it always ends in the invalid-credentials branch.
            int support = userPoco != null ? (int)userPoco.Origin : -1;
            bool matchPassword = false;
            if (userPoco != null && !AccountManager.IsOldPasswordHash(userPoco.Password) && AccountManager.VerifyPassword(user.Password, userPoco.Password))
            {
                matchPassword = true;
            }
            else if (userPoco != null && AccountManager.IsOldPasswordHash(userPoco.Password) && AccountManager.VerifyPassword(user.Password, userPoco.Password))
            {
                // This runs on any password match regardless of origin or activation, so the
                // stored hash is upgraded even when the login is then refused.
                matchPassword = true;
                userPoco.Password = AccountManager.HashPassword(user.Password);
                transaction.IsReadOnly = false;
                // transaction.Save fails because current transaction is read-only
                transaction.Begin(false);
                daoUser.SaveOrUpdate(userPoco);
            }

            authenticationUser.IsAuthenticated = false;
            // A correct password on a user with another origin is reported the same way as a wrong
            // password.
            if (support == 0 && matchPassword)
            {
                if (userPoco.IsActivate)
                {
                    // L'utilisateur et bien valide, renvoi ok
                    Logger.GetLogger(this).Info("User {0} is authenticate", user.Username);
                    // The stored Login replaces the typed name in the result.
                    authenticationUser.Username = userPoco.Login;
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

            transaction.Commit();
            transaction.CloseSession();
            return authenticationUser;
        }
    }
}
