using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Miletia.Common.Actions;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.Notification;
using Miletia.Common.Enlistment;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.Notification;
using Miletia.Common.Serialization;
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
                    // The manager is down when the task's first response comes (the observers send the device's status too).
                    case "sendresponse": return (payload.Object as CommandResponse)?.WebGuid == task.WebGuid && Interlocked.Increment(ref sends) == 1 ? (object)503 : true;
                    default: return true;
                }
            }))
            using (var agent = new AgentFolder("Miletia.Agent.Core", manager))
            {
                var kept = Path.Combine(agent.Path, "ResponsesNotSended");
                var started = DateTime.UtcNow;
                agent.Start("mono-service", $"--debug -l:{agent.Path}/agent.lock -d:{agent.Path} XcaliburW.Agent.Windows.exe");

                Assert.True(AgentFolder.WaitFor(() => manager.Received("hello").Length > 0, 60));
                Assert.Equal(Environment.MachineName, ((AgentInfo)manager.Received("hello")[0]).MachineName);
                // The build's version, which the manager needs (2.25 and later) to hand out MQTT credentials.
                Assert.True(new Version(((AgentInfo)manager.Received("hello")[0]).DeviceAgentVersion) >= new Version(2, 25));
                // Its operating-system type, by which the manager's device menu goes: Linux, where mono-service runs it here.
                Assert.Equal(Miletia.Common.OperatingSystemType.Linux, ((AgentInfo)manager.Received("hello")[0]).OperatingSystemType);
                // Its log4net.config writes its log beside it, the toolkit's entries too.
                Assert.True(File.GetLastWriteTimeUtc(Path.Combine(agent.Path, "logs", "XcaliburW.Agent.Windows.exe.log")) > started);
                Assert.Contains("Set the Operating System type to linux", File.ReadAllText(Path.Combine(agent.Path, "logs", "XcaliburW.Agent.Windows.exe.log")));
                Assert.True(AgentFolder.WaitFor(() => Directory.Exists(kept) && Directory.GetFiles(kept).Length == 1, 30));
                Assert.Equal(new[] { task.WebGuid }, manager.Received("ackcommands").Cast<IList<Guid>>().Single());

                Assert.True(AgentFolder.WaitFor(() => manager.Received("sendresponse").OfType<CommandResponse>().Any(), 60));
                var response = manager.Received("sendresponse").OfType<CommandResponse>().First();
                Assert.Equal(task.WebGuid, response.WebGuid);
                var freeSpace = (FreeSpaceModel)response.ResponseValue;
                Assert.True(freeSpace.Size > 0);
                // The manager keeps the message, not the model: the number is in it.
                Assert.Contains(freeSpace.Size.ToString(CultureInfo.InvariantCulture), freeSpace.Message);
                // The agent drops the kept response once the manager has answered it.
                Assert.True(AgentFolder.WaitFor(() => Directory.GetFiles(kept).Length == 0, 10));
            }
        }

        [Fact]
        public void TrayCommandIsAnsweredByTheTrayProviderAndTheCommandDependingOnItIsNotRun()
        {
            var agentId = Guid.NewGuid();
            var notification = new NotificationCommand { WebGuid = Guid.NewGuid(), Model = new NotificationModel { Title = "Miletia", Message = "Hello" } };
            var freeSpace = new FreeSpaceCommand { WebGuid = Guid.NewGuid(), DependsOn = DependsOn.Previous };
            var task = new Task(notification);
            task.Commands.Add(freeSpace);
            var polls = 0;
            using (var manager = new FakeManager((method, payload) =>
            {
                switch (method)
                {
                    case "hello": return new HelloResult { AgentIdentifier = agentId, PulseFrequency = 30 };
                    case "gettasksqueue": return Interlocked.Increment(ref polls) == 1 ? new List<Task> { task } : new List<Task>();
                    default: return true;
                }
            }))
            using (var agent = new AgentFolder("Miletia.Agent.Core", manager))
            {
                agent.Start("mono-service", $"--debug -l:{agent.Path}/agent.lock -d:{agent.Path} XcaliburW.Agent.Windows.exe");

                Assert.True(AgentFolder.WaitFor(() => manager.Received("sendresponse").OfType<CommandResponse>().Count() == 2, 60));
                var responses = manager.Received("sendresponse").OfType<CommandResponse>().ToDictionary(r => r.WebGuid, r => r.ResponseValue);
                // The notification went to NotificationProvider, which has no tray connected (not to
                // an adapter, none of which is loaded for it here).
                Assert.Equal("Unable to find the miletia tray", ((ModelError)responses[notification.WebGuid]).Message);
                Assert.Equal(2101255, ((ModelNotExecuted)responses[freeSpace.WebGuid]).MessageNumber);
            }
        }

        [Fact]
        public void DiscoveryDatagramEnlistsTheAgentWithTheManagerItNames()
        {
            var agentId = Guid.NewGuid();
            using (var manager = new FakeManager((method, payload) =>
            {
                switch (method)
                {
                    case "addagent": return new Enlistment { AgentIdentifier = agentId };
                    case "hello": return new HelloResult { AgentIdentifier = agentId, PulseFrequency = 30 };
                    case "gettasksqueue": return new List<Task>();
                    default: return true;
                }
            }))
            using (var agent = new AgentFolder("Miletia.Agent.Core", manager))
            using (var udp = new UdpClient())
            {
                // The agent knows no manager until the datagram (Miletia.Manager EnlistmentManager.Discover) names one.
                var config = Path.Combine(agent.Path, "Miletia.config");
                File.WriteAllText(config, File.ReadAllText(config).Replace(manager.Url, "https://127.0.0.1:1"));
                agent.Start("mono-service", $"--debug -l:{agent.Path}/agent.lock -d:{agent.Path} XcaliburW.Agent.Windows.exe");
                var datagram = BinarySerializer.ObjectToByteArray(new Enlistment(Guid.NewGuid(), manager.Url, 80, manager.Port, "hash"));

                Assert.True(AgentFolder.WaitFor(() => udp.Send(datagram, datagram.Length, "127.0.0.1", 9999) > 0 && manager.Received("addagent").Length > 0, 60));
                Assert.Equal(Environment.MachineName, ((AgentInfo)manager.Received("addagent")[0]).MachineName);
                Assert.True(AgentFolder.WaitFor(() => manager.Received("hello").Length > 0, 30));
            }
        }
    }
}
