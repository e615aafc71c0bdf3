using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web.Mvc;
using Miletia.AccountEngine;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using Miletia.Web.Manager.Controllers;
using Miletia.Web.Manager.Models.Account;
using Xunit;

namespace Miletia.Web.Manager.Tests
{
    /// <summary>
    /// The sign-in of the web manager: Account/Login posted as the login page posts it.
    /// </summary>
    [Collection("WebManager")]
    public class AccountControllerTests
    {
        private readonly WebManagerFixture _manager;

        public AccountControllerTests(WebManagerFixture manager)
        {
            _manager = manager;
            // The web server of the configuration, read as the web manager reads it at start
            // (outside a host, System.Web's configuration stops finding the section later on).
            Miletia.Web.Server.Administration.ServerAdministration.GetServerAdministration();
            // Two-factor authentication is required by default; these users have none.
            _manager.SetConfig("2fa_required", "false");
        }

        /// <summary>
        /// Stores an active local user of the superadmin profile (the default roles, profile and
        /// root group are created as the manager creates them at start).
        /// </summary>
        public static void StoreUser(string login, string password)
        {
            using (var context = DaoContext.Create())
            {
                var daoUser = context.Create<DaoUser>();
                var daoUserProfile = context.Create<DaoUserProfile>();
                var daoGroup = context.Create<DaoGroupManual>();
                new AccountManager(daoUser, context.Create<DaoRole>(), daoUserProfile, context.Create<DaoMonitoringRule>(), context.Create<DaoRecipe>(), daoGroup)
                    .CheckAndInitialize(context.Transaction);
                daoUser.Save(new UserPoco
                {
                    Login = login,
                    Firstname = login,
                    Lastname = login,
                    Fullname = login,
                    Password = AccountManager.Sha256Encrypt(password),
                    Origin = UserPoco.UserOrigin.Local,
                    IsActivate = true,
                    CreateDate = DateTime.Now,
                    LastLogin = DateTime.Now,
                    HasUnassigned = true,
                    Profile = daoUserProfile.GetByName(ManagerCommon.PROFILE_ADMIN),
                    GroupsGranted = new List<GroupManual> { daoGroup.GetRootGroup() }
                });
            }
        }

        public static ActionResult Login(WebManagerFixture manager, string username, string password, string sessionId)
        {
            return MvcCall.Invoke<AccountController>(manager.Application, "Login", "POST", null, sessionId,
                "username", username, "password", password, "returnUrl", "/#/Dashboard");
        }

        private static string Refusal(ActionResult result)
        {
            return Assert.IsType<ExceptionResult>(Assert.IsType<JsonResult>(result).Data).LocalizationKey;
        }

        [Fact]
        public void StoredUserSignsInWithItsPassword()
        {
            StoreUser("ctrl1-alice", "Alice-pass-1");
            var sessionId = Guid.NewGuid().ToString("N");

            var result = Assert.IsType<LoginResult>(Assert.IsType<JsonResult>(Login(_manager, "ctrl1-alice", "Alice-pass-1", sessionId)).Data);

            Assert.True(result.Success);
            Assert.False(result.NeedPinCode);
            Assert.Equal("/#/Dashboard", result.ReturnUrl);
            // The session of the browser is now the user's one live session.
            Assert.Equal(sessionId, SessionManager.Instance.GetSessionId("ctrl1-alice"));
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            StoreUser("ctrl1-bob", "Bob-pass-1");

            Assert.Equal("Authentication_Sql_NotValid", Refusal(Login(_manager, "ctrl1-bob", "not-his", Guid.NewGuid().ToString("N"))));
            Assert.Null(SessionManager.Instance.GetSessionId("ctrl1-bob"));
        }

        [Fact]
        public void AccountIsLockedAfterTheCountOfFailures()
        {
            StoreUser("ctrl1-carol", "Carol-pass-1");
            var sessionId = Guid.NewGuid().ToString("N");

            // bruteforce_counter is not set: the engine allows 3 attempts.
            Assert.Equal("Authentication_Sql_NotValid", Refusal(Login(_manager, "ctrl1-carol", "wrong-1", sessionId)));
            Assert.Equal("Authentication_Sql_NotValid", Refusal(Login(_manager, "ctrl1-carol", "wrong-2", sessionId)));
            Assert.Equal("Account_LoginLocked", Refusal(Login(_manager, "ctrl1-carol", "wrong-3", sessionId)));

            // Locked: even the right password is refused now.
            Assert.Equal("Account_LoginLocked", Refusal(Login(_manager, "ctrl1-carol", "Carol-pass-1", sessionId)));
            Assert.Null(SessionManager.Instance.GetSessionId("ctrl1-carol"));
        }

        [Fact]
        public void WrongPinCodeCountsOnceTowardsTheLock()
        {
            StoreUser("ctrl1-dina", "Dina-pass-1");
            using (var context = DaoContext.Create())
            {
                var daoUser = context.Create<DaoUser>();
                var user = daoUser.GetByName("ctrl1-dina");
                user.TwoFAEnabled = true;
                user.SecretKey = "JBSWY3DPEHPK3PXP";
                daoUser.Update(user);
            }
            Func<ActionResult> login = () => MvcCall.Invoke<AccountController>(_manager.Application, "Login", "POST", null, Guid.NewGuid().ToString("N"),
                "username", "ctrl1-dina", "password", "Dina-pass-1", "returnUrl", "/#/Dashboard", "pincode", "0000000");

            // 3 attempts: two wrong pin codes leave one.
            Assert.Equal("Account_Bad_PinCode", Refusal(login()));
            Assert.Equal("Account_Bad_PinCode", Refusal(login()));
        }

        [Fact]
        public void PageAskedSignedOutGoesToTheLoginPageWithoutRunningItsAction()
        {
            var result = MvcCall.Invoke<MonitoringController>(_manager.Application, "GetCounterIncidentManagementNonAckForAgent", "GET", null, null,
                "agentIdentifier", Guid.NewGuid().ToString());

            // The login page, with the way back to the page asked; the action's counters are not sent.
            Assert.StartsWith(System.Web.Security.FormsAuthentication.LoginUrl + "?ReturnUrl=" + System.Web.HttpUtility.UrlEncode("/Monitoring/GetCounterIncidentManagementNonAckForAgent"),
                Assert.IsType<RedirectResult>(result).Url);
        }

        [Fact]
        public void PasswordOfAnEarlierVersionSignsInAndIsStoredSalted()
        {
            // StoreUser stores the password as earlier versions did: its hexadecimal SHA-256.
            StoreUser("ctrl1-hugo", "Hugo-pass-1");
            StoreUser("ctrl1-ines", "Ines-pass-1");

            Assert.True(new Miletia.Web.Manager.Engine.SqlAuthentication().IsValid(new Miletia.Web.Authentication.AuthenticationUser { Username = "ctrl1-hugo", Password = "Hugo-pass-1" }).IsAuthenticated);
            // A local account under directory sign-in is checked against the same stored password.
            Assert.True(new Miletia.Web.Authentication.LdapAuthentication("ldap.invalid").IsValid(new Miletia.Web.Authentication.AuthenticationUser { Username = "ctrl1-ines", Password = "Ines-pass-1" }).IsAuthenticated);

            using (var context = DaoContext.Create())
            {
                var daoUser = context.Create<DaoUser>();
                Assert.NotEqual(AccountManager.Sha256Encrypt("Hugo-pass-1"), daoUser.GetByName("ctrl1-hugo").Password);
                Assert.NotEqual(AccountManager.Sha256Encrypt("Ines-pass-1"), daoUser.GetByName("ctrl1-ines").Password);
            }
            Assert.True(new Miletia.Web.Manager.Engine.SqlAuthentication().IsValid(new Miletia.Web.Authentication.AuthenticationUser { Username = "ctrl1-hugo", Password = "Hugo-pass-1" }).IsAuthenticated);
            Assert.False(new Miletia.Web.Manager.Engine.SqlAuthentication().IsValid(new Miletia.Web.Authentication.AuthenticationUser { Username = "ctrl1-hugo", Password = "Hugo-pass-2" }).IsAuthenticated);
            Assert.True(new Miletia.Web.Authentication.LdapAuthentication("ldap.invalid").IsValid(new Miletia.Web.Authentication.AuthenticationUser { Username = "ctrl1-ines", Password = "Ines-pass-1" }).IsAuthenticated);
        }

        [Fact]
        public void ChangedPasswordsAreStoredSaltedAndSignIn()
        {
            StoreUser("ctrl1-erin", "Erin-pass-1");
            StoreUser("ctrl1-fred", "Fred-pass-1");
            StoreUser("ctrl1-gus", "Gus-pass-1");
            var sessionId = Guid.NewGuid().ToString("N");
            Assert.True(((LoginResult)((JsonResult)Login(_manager, "ctrl1-erin", "Erin-pass-1", sessionId)).Data).Success);
            var manager = new GenericPrincipal(new GenericIdentity("ctrl1-erin", "Forms"), new[] { "accounter_manage" });

            Func<string, string> storedPassword = login =>
            {
                using (var context = DaoContext.Create())
                {
                    return context.Create<DaoUser>().GetByName(login).Password;
                }
            };
            foreach (var login in new[] { "ctrl1-fred", "ctrl1-gus" })
            {
                int userId;
                using (var context = DaoContext.Create())
                {
                    userId = context.Create<DaoUser>().GetByName(login).Id;
                }
                MvcCall.Invoke<AccountController>(_manager.Application, "ChangePassword", "POST", manager, sessionId, "userId", userId.ToString(), "password", "Same-pass-1");
            }

            // The same password is stored as two different values, neither its bare SHA-256.
            Assert.NotEqual(storedPassword("ctrl1-fred"), storedPassword("ctrl1-gus"));
            Assert.NotEqual(AccountManager.Sha256Encrypt("Same-pass-1"), storedPassword("ctrl1-fred"));
            Assert.True(((LoginResult)((JsonResult)Login(_manager, "ctrl1-fred", "Same-pass-1", Guid.NewGuid().ToString("N"))).Data).Success);
            Assert.True(((LoginResult)((JsonResult)Login(_manager, "ctrl1-gus", "Same-pass-1", Guid.NewGuid().ToString("N"))).Data).Success);
        }

        [Fact]
        public void PasswordChangedThroughTheMembershipProviderSignsIn()
        {
            StoreUser("ctrl1-jack", "Jack-pass-1");
            var membership = new Miletia.Web.Manager.Engine.WpMembershipProvider();
            membership.Initialize("WpMembershipProvider", new System.Collections.Specialized.NameValueCollection());

            Assert.True(membership.ChangePassword("ctrl1-jack", "Jack-pass-1", "Jack-pass-2"));

            Assert.True(((LoginResult)((JsonResult)Login(_manager, "ctrl1-jack", "Jack-pass-2", Guid.NewGuid().ToString("N"))).Data).Success);
        }
    }
}
