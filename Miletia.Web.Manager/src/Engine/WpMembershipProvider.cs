/*
 * Connects the manager's user table to the ASP.NET membership API. Each supported operation opens
 * its own DaoContext, reads users through DaoUser by login or e-mail, and hashes or verifies
 * passwords with AccountManager. Members the manager does not offer throw NotSupportedException.
 * Two Convert helpers map between UserPoco and MembershipUser, with the lock-out flag as the
 * inverse of IsActivate, and CreateUser and ChangePassword raise the base ValidatingPassword event
 * before touching storage, so subscribers can veto a password.
 */
using System;
using System.Collections.Specialized;
using System.Web.Security;
using Miletia.AccountEngine;
using Miletia.Dao;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.Web.Manager.Engine
{
    public class WpMembershipProvider : MembershipProvider
    {
        public WpMembershipProvider()
        {
        }

        /// <summary>
        /// Gets the application name.
        /// </summary>
        public override string ApplicationName
        {
            // The name is fixed: setting it always throws, and Initialize falls back to it when
            // given an empty provider name.
            get { return "MileTia Manager"; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Initializes the membership provider.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            // A missing or empty description is replaced. Remove comes first because
            // NameValueCollection.Add appends to an existing key rather than replacing its value.
            if (config == null)
                throw new ArgumentNullException("config");

            if (name.Length == 0)
                name = this.ApplicationName;

            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Remove("description");
                config.Add("description", "MileTia Membership provider");
            }

            // Initialize the abstract base class.
            base.Initialize(name, config);
        }

        #region Convert

        /// <summary>
        /// The resulting MembershipUser carries no provider key, password question or comment, and
        /// is always reported as approved.
        /// </summary>
        private MembershipUser Convert(UserPoco user)
        {
            // Activity and password dates are not stored, so they are reported as the current
            // time; the lock-out flag is the inverse of IsActivate.
            return new MembershipUser(ApplicationName, user.Login, null, user.Email, null, null, true, !user.IsActivate, user.CreateDate, DateTime.Now, DateTime.Now, DateTime.Now, DateTime.Now);
        }

        /// <summary>
        /// Copies only the login, e-mail and activation flag; the stored password and the other
        /// fields of userOut are left as they are.
        /// </summary>
        private void Convert(MembershipUser membershipIn, UserPoco userOut)
        {
            userOut.Login = membershipIn.UserName;
            userOut.Email = membershipIn.Email;
            // Writes the inverse of IsLockedOut into IsActivate, mirroring how Convert above maps
            // IsActivate onto the lock-out flag.
            userOut.IsActivate = !membershipIn.IsLockedOut;
        }

        #endregion Convert

        /// <summary>
        /// Checks run in this order: password validation, e-mail uniqueness, then login uniqueness.
        /// The first failure sets status and returns null. A new user is saved with only login,
        /// hashed password and e-mail set, then read back by login to choose Success or
        /// UserRejected; a save exception gives ProviderError.
        /// </summary>
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            ValidatePasswordEventArgs e = new ValidatePasswordEventArgs(username, password, true);

            OnValidatingPassword(e);

            if (e.Cancel)
            {
                status = MembershipCreateStatus.InvalidPassword;
                return null;
            }

            // GetUserNameByEmail returns an empty string when no user has the address, so any
            // other value means the e-mail is taken.
            if (RequiresUniqueEmail && GetUserNameByEmail(email) != string.Empty)
            {
                status = MembershipCreateStatus.DuplicateEmail;
                return null;
            }

            if (GetUser(username, false) == null)
            {
                UserPoco user = new UserPoco()
                {
                    Login = username,
                    Password = AccountManager.HashPassword(password),
                    Email = email
                };

                using DaoContext context = DaoContext.Create();
                DaoUser daoUser = context.Create<DaoUser>();
                try
                {
                    daoUser.SaveOrUpdate(user);
                    if (daoUser.GetByName(user.Login) != null)
                        status = MembershipCreateStatus.Success;
                    else
                        status = MembershipCreateStatus.UserRejected;
                }
                catch (Exception)
                {
                    status = MembershipCreateStatus.ProviderError;
                }

                // The returned user comes from a fresh GetUser lookup in its own context, so after
                // UserRejected or ProviderError it is null unless a row with that login exists.
                return this.GetUser(username, false);
            }
            else
            {
                status = MembershipCreateStatus.DuplicateUserName;
            }

            return null;
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            throw new NotSupportedException();
        }

        public override string GetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The old password is checked first, so a wrong one returns false before any validation
        /// runs. A vetoed new password throws instead, using the subscriber's FailureInformation
        /// when one is set. After that point, only a failing save returns false.
        /// </summary>
        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            if (!ValidateUser(username, oldPassword))
                return false;

            ValidatePasswordEventArgs args = new ValidatePasswordEventArgs(username, newPassword, true);

            OnValidatingPassword(args);

            if (args.Cancel)
            {
                if (args.FailureInformation != null)
                    throw args.FailureInformation;
                else
                    throw new Exception("Change password canceled due to new password validation failure.");
            }

            using DaoContext context = DaoContext.Create();
            DaoUser daoUser = context.Create<DaoUser>();
            // ValidateUser above has already found this login in its own context; the user is read
            // again here for the update.
            UserPoco user = daoUser.GetByName(username);
            user.Password = AccountManager.HashPassword(newPassword);
            try
            {
                daoUser.SaveOrUpdate(user);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public override string ResetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only the e-mail is copied from the MembershipUser; lock-out state and the other fields
        /// are not written.
        /// </summary>
        public override void UpdateUser(MembershipUser user)
        {
            using DaoContext context = DaoContext.Create();
            DaoUser daoUser = context.Create<DaoUser>();
            UserPoco userPoco = daoUser.GetByName(user.UserName);
            userPoco.Email = user.Email;
            daoUser.SaveOrUpdate(userPoco);
        }

        /// <summary>
        /// Returns false for an unknown login; otherwise AccountManager.VerifyPassword compares the
        /// clear password with the stored hash.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            using DaoContext context = DaoContext.Create();
            DaoUser daoUser = context.Create<DaoUser>();
            UserPoco user = daoUser.GetByName(username);
            return user != null && AccountManager.VerifyPassword(password, user.Password);
        }

        /// <summary>
        /// Reports the user's stored IsActivate flag; nothing is saved here.
        /// </summary>
        public override bool UnlockUser(string userName)
        {
            using DaoContext context = DaoContext.Create();
            DaoUser daoUser = context.Create<DaoUser>();
            return daoUser.GetByName(userName).IsActivate;
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Retrieves information about a user profile stored in a custom user table.
        /// </summary>
        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            using DaoContext context = DaoContext.Create();
            DaoUser daoUser = context.Create<DaoUser>();
            UserPoco user = daoUser.GetByName(username);

            // Returns null when no user has this login, which CreateUser relies on to detect a
            // free name.
            return user != null ? Convert(user) : null;
        }

        public override string GetUserNameByEmail(string email)
        {
            using DaoContext context = DaoContext.Create();
            DaoUser daoUser = context.Create<DaoUser>();
            UserPoco userPoco = daoUser.GetByEmail(email);
            if (userPoco != null)
            {
                return userPoco.Login;
            }

            return string.Empty;
        }

        /// <summary>
        /// Deletes user data from a custom user profile table.
        /// </summary>
        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            using DaoContext context = DaoContext.Create();
            DaoUser daoUser = context.Create<DaoUser>();
            UserPoco user = daoUser.GetByName(username);
            daoUser.Delete(user);

            // Success is judged by looking the login up again after Delete: the result is true
            // only if the user is gone.
            return daoUser.GetByName(username) == null;
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override int GetNumberOfUsersOnline()
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Password retrieval, password reset and question/answer are all reported as off, matching
        /// the operations above that throw.
        /// </summary>
        public override bool EnablePasswordRetrieval
        {
            get { return false; }
        }

        public override bool EnablePasswordReset
        {
            get { return false; }
        }

        public override bool RequiresQuestionAndAnswer
        {
            get { return false; }
        }

        /// <summary>
        /// Reading any of the password policy values from here down, including
        /// MinRequiredPasswordLength and PasswordStrengthRegularExpression, throws
        /// NotSupportedException.
        /// </summary>
        public override int MaxInvalidPasswordAttempts
        {
            get { throw new NotSupportedException(); }
        }

        public override int PasswordAttemptWindow
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Because this is true, CreateUser rejects an e-mail already used by another user with
        /// DuplicateEmail.
        /// </summary>
        public override bool RequiresUniqueEmail
        {
            get { return true; }
        }

        public override MembershipPasswordFormat PasswordFormat
        {
            get { throw new NotSupportedException(); }
        }

        public override int MinRequiredPasswordLength
        {
            get { throw new NotSupportedException(); }
        }

        public override int MinRequiredNonAlphanumericCharacters
        {
            get { throw new NotSupportedException(); }
        }

        public override string PasswordStrengthRegularExpression
        {
            get { throw new NotSupportedException(); }
        }
    }
}
