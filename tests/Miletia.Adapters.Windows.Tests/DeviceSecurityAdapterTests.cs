using System.Linq;
using Miletia.Adapter.Windows.DeviceSecurity;
using Miletia.Common.Models.DeviceSecurity;
using Xunit;

namespace Miletia.Adapters.Windows.Tests
{
    public class DeviceSecurityAdapterTests
    {
        [Fact]
        public void AFirewallRuleSetsItsPortsAfterItsProtocolAndItsScopeAsRemoteAddresses()
        {
            var values = DeviceSecurityAdapter.FirewallRuleValues(new FirewallRuleModel
            {
                Name = "Web", IsEnable = true, Action = FirewallRuleAction.Allow, Direction = FirewallRuleDirection.In,
                Profiles = FirewallRuleProfiles.Domain | FirewallRuleProfiles.Private, Protocol = FirewallRuleProtocol.Tcp,
                LocalPortType = FirewallRulePortType.Specific, LocalPorts = { "80", "443" },
                Scope = FirewallRuleScope.Custom, RemoteAddresses = { "DNS", "DefaultGateway" },
                Type = FirewallRuleType.ClassicApp, ClassicApp = @"C:\web.exe", WinStoreApp = "S-1-15-2-1"
            });

            Assert.Equal(new[] { "Name", "Enabled", "Action", "Direction", "Profiles", "Protocol", "LocalPorts", "RemoteAddresses", "ApplicationName" }, values.Select(x => x.Key));
            Assert.Equal(new object[] { "Web", true, 1, 1, 3, 6, "80,443", "DNS,DefaultGateway", @"C:\web.exe" }, values.Select(x => x.Value));

            // Without TCP or UDP no port is set; the local subnet is named.
            var anyProtocol = DeviceSecurityAdapter.FirewallRuleValues(new FirewallRuleModel
            {
                Protocol = FirewallRuleProtocol.Any, LocalPortType = FirewallRulePortType.Specific, LocalPorts = { "80" }, RemotePorts = { "80" },
                Scope = FirewallRuleScope.LocalSubnet
            }).ToDictionary(x => x.Key, x => x.Value);

            Assert.False(anyProtocol.ContainsKey("LocalPorts") || anyProtocol.ContainsKey("RemotePorts"));
            Assert.Equal("LocalSubnet", anyProtocol["RemoteAddresses"]);
        }
    }
}
