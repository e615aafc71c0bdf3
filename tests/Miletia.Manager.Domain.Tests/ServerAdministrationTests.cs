using System;
using Miletia.Web.Server.Administration;
using Xunit;

namespace Miletia.Manager.Domain.Tests
{
    public class ServerAdministrationTests
    {
        [Fact]
        public void ConfiguredDefaultServerReportsItsBindings()
        {
            IServer server = ServerAdministration.GetServerAdministration();

            Assert.IsType<DefaultServer>(server);
            Assert.Equal(new Uri("https://localhost/"), server.GetHttpsEndPoint());
            Assert.Equal(8443, server.GetPortSSL(8443));
        }
    }
}
