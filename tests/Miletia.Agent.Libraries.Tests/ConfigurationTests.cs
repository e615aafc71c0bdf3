using System.Linq;
using Miletia.Agent.Core.Configuration;
using Xunit;

namespace Miletia.Agent.Libraries.Tests
{
    [Collection("agent")]
    public class ConfigurationTests
    {
        public ConfigurationTests(AgentFixture fixture)
        {
        }

        [Fact]
        public void ReadsTheConfigurationAndKeepsOnlyAdaptersAllowedOnThisPlatform()
        {
            var types = CoreFactory.GetAdaptersTypes().Values.ToList();

            Assert.Contains(typeof(Miletia.Adapter.Common.AdapterCommon), types);
            Assert.Contains(typeof(EchoAdapter), types);
            Assert.DoesNotContain(typeof(XboxOnlyAdapter), types);
        }
    }
}
