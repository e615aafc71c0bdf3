using Miletia.AccountEngine;
using Miletia.Common.Manager.Authentication;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common.Domain.WebManager;
using OtpNet;
using Xunit;

namespace Miletia.Server.Services.Tests
{
    public class AccountManagerTests : IClassFixture<MariaDbFixture>
    {
        [Fact]
        public void StoredAdminSignsInWithItsPassword()
        {
            using (var context = DaoContext.Create())
            {
                context.Transaction.Begin();
                new AccountManager(context.Create<DaoUser>(), context.Create<DaoRole>(), context.Create<DaoUserProfile>(),
                    context.Create<DaoMonitoringRule>(), context.Create<DaoRecipe>(), context.Create<DaoGroupManual>()).CheckAndInitialize(context.Transaction);
                context.Transaction.Commit();
            }

            Assert.True(Authenticator.Authenticate(new AuthenticationUser { Username = "admin", Password = "admin" }).IsAuthenticated);
        }

        [Fact]
        public void PasswordsStoredInOlderFormsSignInAndAreThenStoredSalted()
        {
            // Stored as earlier versions stored them: hexadecimal SHA-256, and MD5 before that.
            using (var context = DaoContext.Create())
            {
                var daoUser = context.Create<DaoUser>();
                daoUser.Save(new UserPoco { Login = "svc-sha", Password = AccountManager.Sha256Encrypt("Same-pass-1"), Origin = UserPoco.UserOrigin.Local, IsActivate = true, LastLogin = System.DateTime.Now });
                daoUser.Save(new UserPoco { Login = "svc-md5", Password = AccountManager.MD5Encrypt("Same-pass-1"), Origin = UserPoco.UserOrigin.Local, IsActivate = true, LastLogin = System.DateTime.Now });
            }

            Assert.True(Authenticator.Authenticate(new AuthenticationUser { Username = "svc-sha", Password = "Same-pass-1" }).IsAuthenticated);
            Assert.True(Authenticator.Authenticate(new AuthenticationUser { Username = "svc-md5", Password = "Same-pass-1" }).IsAuthenticated);

            string sha, md5;
            using (var context = DaoContext.Create())
            {
                var daoUser = context.Create<DaoUser>();
                sha = daoUser.GetByName("svc-sha").Password;
                md5 = daoUser.GetByName("svc-md5").Password;
            }
            // Re-stored salted: the same password is stored as two different values.
            Assert.NotEqual(AccountManager.Sha256Encrypt("Same-pass-1"), sha);
            Assert.NotEqual(AccountManager.MD5Encrypt("Same-pass-1"), md5);
            Assert.NotEqual(sha, md5);

            Assert.True(Authenticator.Authenticate(new AuthenticationUser { Username = "svc-sha", Password = "Same-pass-1" }).IsAuthenticated);
            Assert.True(Authenticator.Authenticate(new AuthenticationUser { Username = "svc-md5", Password = "Same-pass-1" }).IsAuthenticated);
            Assert.False(Authenticator.Authenticate(new AuthenticationUser { Username = "svc-md5", Password = "Same-pass-2" }).IsAuthenticated);
        }
    }

    public class TwoFactorTests
    {
        [Fact]
        public void PinCodeFromTheSharedKeyIsAcceptedAndAnotherIsNot()
        {
            var user = new UserPoco { Login = "alice" };
            var setup = AccountManager.Generate2FACode(user);
            var code = new Totp(Base32Encoding.ToBytes(setup.ManualEntryKey)).ComputeTotp();

            Assert.True(AccountManager.CheckPinCode(user, code));
            Assert.False(AccountManager.CheckPinCode(user, code == "000000" ? "111111" : "000000"));
        }
    }
}
