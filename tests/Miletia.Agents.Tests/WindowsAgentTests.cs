using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Miletia.Common.Actions;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models.Common;
using Xunit;
using Task = Miletia.Common.Command.Task;

namespace Miletia.Agents.Tests
{
    public class WindowsAgentTests
    {
        [Fact]
        public void ServiceSaysHelloRunsPolledTaskAndSendsKeptResponseOnceManagerIsBack()
        {
            var agentId = Guid.NewGuid();
            var task = new FreeSpaceCommand { WebGuid = Guid.NewGuid() };
            var polls = 0;
            var sends = 0;
            using (var manager = new FakeManager((method, payload) =>
            {
                switch (method)
                {
                    case "hello": return new HelloResult { AgentIdentifier = agentId, PulseFrequency = 30 };
                    case "gettasksqueue": return Interlocked.Increment(ref polls) == 1 ? new List<Task> { new Task(task) } : new List<Task>();
                    // The manager is down when the first response comes.
                    case "sendresponse": return Interlocked.Increment(ref sends) == 1 ? (object)503 : true;
                    default: return true;
                }
            }))
            using (var agent = new AgentFolder("066_MiletiaAgentCore", manager))
            {
                var kept = Path.Combine(agent.Path, "ResponsesNotSended");
                var started = DateTime.UtcNow;
                agent.Start("mono-service", $"--debug -l:{agent.Path}/agent.lock -d:{agent.Path} XcaliburW.Agent.Windows.exe");

                Assert.True(AgentFolder.WaitFor(() => manager.Received("hello").Length > 0, 60));
                Assert.Equal(Environment.MachineName, ((AgentInfo)manager.Received("hello")[0]).MachineName);
                // The build's version, which the manager needs (2.25 and later) to hand out MQTT credentials.
                Assert.True(new Version(((AgentInfo)manager.Received("hello")[0]).DeviceAgentVersion) >= new Version(2, 25));
                // Its log4net.config writes its log beside it.
                Assert.True(File.GetLastWriteTimeUtc(Path.Combine(agent.Path, "logs", "XcaliburW.Agent.Windows.exe.log")) > started);
                Assert.True(AgentFolder.WaitFor(() => Directory.Exists(kept) && Directory.GetFiles(kept).Length == 1, 30));
                Assert.Equal(new[] { task.WebGuid }, manager.Received("ackcommands").Cast<IList<Guid>>().Single());

                Assert.True(AgentFolder.WaitFor(() => manager.Received("sendresponse").Length > 0, 60));
                var response = (CommandResponse)manager.Received("sendresponse")[0];
                Assert.Equal(task.WebGuid, response.WebGuid);
                Assert.True(((FreeSpaceModel)response.ResponseValue).Size > 0);
                Assert.Empty(Directory.GetFiles(kept));
            }
        }
    }
}
