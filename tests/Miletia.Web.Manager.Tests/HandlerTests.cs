using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Routing;
using Miletia.Common.Actions;
using Miletia.Common.Agent;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Models.Common;
using Miletia.Common.Serialization;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Monitoring;
using Miletia.Dao.Repository.Tasks;
using Miletia.FileTransfer.Extensions;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Monitoring;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.SchedulingEngine;
using Xunit;
using Task = Miletia.Common.Command.Task;

namespace Miletia.Web.Manager.Tests
{
    /// <summary>
    /// The agent protocol of /Handler.ashx, called as ASP.NET calls the handler, with the rev-1
    /// wrappers of an agent known by its security identifier.
    /// </summary>
    [Collection("WebManager")]
    public class HandlerTests
    {
        private readonly WebManagerFixture _manager;

        public HandlerTests(WebManagerFixture manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// Posts the packets to /Handler.ashx/{command} as the agent of that security identifier does.
        /// </summary>
        internal static object Send(string command, Guid securityIdentifier, params object[] packets)
        {
            var packet = new Wrapper.WrapperMulti();
            packet.AddRange(packets);
            return HandlerRequest.Send(new Handler(), "Handler.ashx", command, new Wrapper(packet) { AgentIdentifier = securityIdentifier }, out _);
        }

        [Fact]
        public void NewAgentSaysHelloGetsItsQueuedTaskAndSaysGoodbye()
        {
            _manager.SetConfig("enroll_auto", "true");
            var sid = Guid.NewGuid();
            var agentInfo = new AgentInfo
            {
                AgentIdentifier = sid,
                MachineName = "pc-handler",
                IpAddress = "10.1.2.3",
                MacAddress = "00:15:5D:01:02:03",
                DeviceAgentVersion = "2.30.0.0",
                OperatingSystemType = Miletia.Common.OperatingSystemType.Windows
            };

            var hello = Send("hello", sid, agentInfo) as HelloResult;

            Assert.NotNull(hello);
            Assert.True(hello.IsSucceed);
            // Stored, and taken for enrolment since the trial licence has seats left.
            Assert.Equal((long)EnrollementState.EnrollementInProgress, _manager.Scalar("SELECT EnrollementState FROM wp_agent WHERE MachineName = 'pc-handler'"));

            var sleep = new SleepCommand { Model = new SleepModel { Duration = 1 }, WebGuid = Guid.NewGuid() };
            using (var context = DaoContext.Create())
            {
                var agent = context.Create<DaoAgent>().GetAll().Single(x => x.MachineName == "pc-handler");
                var task = new TaskPoco { Name = "Sleep" };
                task.Commands.Add(new CommandPoco { BinaryCommand = sleep, CommandType = typeof(SleepCommand).ToString(), Guid = sleep.WebGuid });
                new Publisher(context) { PublisherType = PublisherType.User }.PublishTask(task, agent);
            }

            // The last packet tells whether the agent is still busy with earlier commands.
            var queue = Send("gettasksqueue", sid, false) as IList<Task>;

            Assert.NotNull(queue);
            Assert.Single(queue.SelectMany(x => x.Commands), x => x.WebGuid == sleep.WebGuid);
            Assert.Equal((long)EnrollementState.Enrolled, _manager.Scalar("SELECT EnrollementState FROM wp_agent WHERE MachineName = 'pc-handler'"));

            Assert.Equal(1, _manager.Scalar("SELECT p.IsOnline FROM wp_lastpulse p JOIN wp_agent a ON a.Id = p.agent_Id WHERE a.MachineName = 'pc-handler'"));
            // The agent stops: it is shown offline.
            Send("goodbye", sid, AgentStopReason.ServiceStop);
            Assert.Equal(0, _manager.Scalar("SELECT p.IsOnline FROM wp_lastpulse p JOIN wp_agent a ON a.Id = p.agent_Id WHERE a.MachineName = 'pc-handler'"));
        }

        [Fact]
        public void UnknownAgentIsToldToRestartOnlyWhenNotBusy()
        {
            // rev-2 packet of an agent the manager has no identity for: [pulse, busy with commands].
            var idle = HandlerRequest.Send(new Handler(), "Handler.ashx", "gettasksqueue", new Wrapper(2, new object[] { 30, false }) { AgentIdentifier = Guid.NewGuid() }, out _) as IList<Task>;
            var busy = HandlerRequest.Send(new Handler(), "Handler.ashx", "gettasksqueue", new Wrapper(2, new object[] { 30, true }) { AgentIdentifier = Guid.NewGuid() }, out _);

            Assert.Equal("Restart Agent", Assert.Single(idle).TaskName);
            Assert.Null(busy);
        }

        [Fact]
        public void AnApplicationManagedByItsGuidIsPublished()
        {
            var manage = new ManageApplicationCommand { Model = new ManageApplicationModel { Type = InstallType.Guid, Parameters = "{6F9D5B5B-0000-4000-8000-000000000001}" }, WebGuid = Guid.NewGuid() };
            using (var context = DaoContext.Create())
            {
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-guid-app" };
                context.Create<DaoAgent>().Save(agent);
                var task = new TaskPoco { Name = "Guid app" };
                task.Commands.Add(new CommandPoco { BinaryCommand = manage, CommandType = typeof(ManageApplicationCommand).ToString(), Guid = manage.WebGuid });
                new Publisher(context) { PublisherType = PublisherType.User }.PublishTask(task, agent);
            }

            Assert.Equal(1L, _manager.Scalar("SELECT COUNT(*) FROM wp_task_assigned ta JOIN wp_agent a ON a.Id = ta.Agent_Id WHERE a.MachineName = 'pc-guid-app'"));
        }

        /// <summary>
        /// The download route /download/-2/-1/{fileId} that an agent's monitoring remediation takes.
        /// </summary>
        private sealed class RemediationDownload : DownloadHandlerBase
        {
            public RemediationDownload(int fileId)
                : base(new RouteData { Values = { { DownloadExtension.agentIdParam, "-2" }, { DownloadExtension.taskIdParam, "-1" }, { DownloadExtension.fileIdParam, fileId.ToString() } } })
            {
            }

            public FileBasePoco Get(DaoContext context, int fileId) => GetFileIfFileAvailableForDownload(context, fileId);
        }

        [Fact]
        public void RemediationDownloadServesTheFileOfAMonitoringRulesTemplateOnly()
        {
            int remediation, other;
            using (var context = DaoContext.Create())
            {
                var daoFile = context.Create<DaoFileBase>();
                var remediationFile = new FileBasePoco { Guid = Guid.NewGuid(), Filename = "remediation.bat", DateCreated = DateTime.UtcNow };
                var otherFile = new FileBasePoco { Guid = Guid.NewGuid(), Filename = "other.bat", DateCreated = DateTime.UtcNow };
                daoFile.Save(remediationFile);
                daoFile.Save(otherFile);

                var download = new DownloadCommand { Model = new DownloadModel { RessourceId = remediationFile.Id }, WebGuid = Guid.NewGuid() };
                var template = new TemplatePoco { Name = "remediation-template", DateCreated = DateTime.UtcNow, DateScheduled = DateTime.MinValue };
                var command = new CommandPoco { BinaryCommand = download, CommandType = typeof(DownloadCommand).ToString(), Guid = download.WebGuid, Task = template };
                template.Commands.Add(command);
                context.Create<DaoTemplate>().Save(template);
                // As the library links a template's transfer commands to their files.
                remediationFile.Commands.Add(command);
                daoFile.SaveOrUpdate(remediationFile);
                context.Create<DaoMonitoringRule>().Save(new MonitoringRulePoco { Guid = Guid.NewGuid(), Name = "remediation-rule", Enabled = true, Template = template });
                remediation = remediationFile.Id;
                other = otherFile.Id;
            }

            using (var context = DaoContext.Create(true))
            {
                Assert.Equal("remediation.bat", new RemediationDownload(remediation).Get(context, remediation)?.Filename);
                Assert.Null(new RemediationDownload(other).Get(context, other));
            }
        }
    }
}
