using Miletia.Web.Authentication;
using Xunit;

namespace Miletia.Web.Common.Tests
{
	/// <summary>
	/// The provider App.config names: accepts the password "secret", counts only "admin" as administrator.
	/// </summary>
	public class SettingsAuthentication : IAuthentication
	{
		public AuthenticationUser IsValid(AuthenticationUser user)
		{
			return new AuthenticationUser { Username = user.Username, IsAuthenticated = user.Password == "secret" };
		}

		public bool IsAdministrator(AuthenticationUser user)
		{
			return user.Username == "admin";
		}
	}

	public class AuthenticatorTests
	{
		[Fact]
		public void AuthenticatorUsesTheProviderNamedInSettingsAndRequiresAnAdministrator()
		{
			Authenticator.ResetAuthenticator();

			Assert.True(Authenticator.Authenticate(new AuthenticationUser { Username = "admin", Password = "secret" }).IsAuthenticated);
			Assert.False(Authenticator.Authenticate(new AuthenticationUser { Username = "admin", Password = "other" }).IsAuthenticated);
			Assert.False(Authenticator.Authenticate(new AuthenticationUser { Username = "bob", Password = "secret" }).IsAuthenticated);
		}
	}
}
