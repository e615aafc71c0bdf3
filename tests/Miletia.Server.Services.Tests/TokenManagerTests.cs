using System;
using System.Reflection;
using Miletia.Common.Manager.Token;
using Miletia.Manager.Common.Domain.WebManager;
using Xunit;

namespace Miletia.Server.Services.Tests
{
    public class TokenManagerTests
    {
        [Fact]
        public void TokenIsReadByItsOwnerUntilItExpires()
        {
            var owner = new UserPoco { Login = "alice" };
            var token = TokenManager.CreateToken(owner, "secret-key");

            Assert.Equal("secret-key", TokenManager.GetData<string>(token, owner));
            Assert.ThrowsAny<Exception>(() => TokenManager.GetData<string>(token, new UserPoco { Login = "bob" }));

            // What the token's expiry timer runs when its hour is over.
            typeof(TokenManager).GetMethod("AutoRemoveToken", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(TokenManager.Instance, new object[] { token });

            Assert.ThrowsAny<Exception>(() => TokenManager.GetData<string>(token, owner));
        }
    }
}
