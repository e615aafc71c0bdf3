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
            using (var agent = new AgentFolder("082_MiletiaAgentMacOS", manager))
            {
                agent.Start("mono", "Miletia.Agent.MacOS.exe", Path.Combine(AgentFolder.RepositoryRoot, "stubs", "macOS"));

                Assert.True(AgentFolder.WaitFor(() => _manager.Scalar($"SELECT COUNT(*) FROM wp_agent WHERE LOWER(MachineName) = LOWER('{Environment.MachineName}')") > 0, 60));
            }
        }
    }
}
