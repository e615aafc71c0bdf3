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
