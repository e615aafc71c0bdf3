using System;
using System.IO;
using Miletia.Agents.Tests;
using Xunit;

namespace Miletia.Web.Manager.Tests
{
    /// <summary>
    /// The macOS agent, started from its build output, talking to the web manager's own agent handler.
    /// </summary>
    [Collection("WebManager")]
    public class MacOsAgentTests
    {
        private readonly WebManagerFixture _manager;

        public MacOsAgentTests(WebManagerFixture manager)
        {
            _manager = manager;
        }

        [Fact]
        public void MacOsAgentSaysHelloAndIsEnlisted()
        {
            using (var manager = new FakeManager((method, wrapper) => HandlerRequest.Send(new Handler(), "Handler.ashx", method, wrapper, out var status) ?? (status == 200 ? null : (object)status)))
            using (var agent = new AgentFolder("Miletia.Agent.MacOS", manager))
            {
                agent.Start("mono", "Miletia.Agent.MacOS.exe", Path.Combine(AgentFolder.RepositoryRoot, "stubs", "macOS"));

                Assert.True(AgentFolder.WaitFor(() => _manager.Scalar($"SELECT COUNT(*) FROM wp_agent WHERE LOWER(MachineName) = LOWER('{Environment.MachineName}')") > 0, 60));
                // Stored with its operating-system type (Linux, where it runs here) and its start in its log.
                Assert.Equal((long)Miletia.Common.OperatingSystemType.Linux, _manager.Scalar($"SELECT OperatingSystemType FROM wp_agent WHERE LOWER(MachineName) = LOWER('{Environment.MachineName}')"));
                Assert.Contains("ServiceBase.Run", File.ReadAllText(Path.Combine(agent.Path, "logs", "agent.log")));
                // Its hello carries its networks, kept as the device's.
                Assert.True(AgentFolder.WaitFor(() => _manager.Scalar($"SELECT COUNT(*) FROM wp_network n JOIN wp_agent a ON a.Id = n.agent_Id WHERE LOWER(a.MachineName) = LOWER('{Environment.MachineName}') AND n.MacAddress <> ''") > 0, 60));
            }
        }
    }
}
