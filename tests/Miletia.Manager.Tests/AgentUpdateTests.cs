using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Miletia.Common.Command;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Models;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Engine;
using Miletia.Manager.Queue;
using Xunit;

namespace Miletia.Manager.Tests
{
    [Collection("Manager database")]
    public class AgentUpdateTests
    {
        [Fact]
        public void AgentOlderThanTheUpdaterGetsItsDeployAndAnErrorReplyCountsAFailedUpdate()
        {
            // The web manager's options page registers the updaters found under its root.
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "manager-tests-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Path.Combine(root.FullName, AgentUpdateEngine.FolderName));
            File.WriteAllText(Path.Combine(root.FullName, AgentUpdateEngine.FolderName, "AgentWindowsUpdater_2.31.0.exe"), "updater");
            AgentUpdateEngine.Instance.InitFileUpdaters(new DaoFactory(), root, OSFamily.Windows);
            Assert.Equal(new Version(2, 31, 0), AgentUpdateEngine.Instance.WindowsVersion);
            Assert.True(File.Exists(Path.Combine(root.FullName, AgentUpdateEngine.FolderName, "AgentWindowsUpdater.exe")));

            var agentIdentifier = Guid.NewGuid();
            int agentId;
            using (var context = DaoContext.Create())
            {
                var agent = new AgentPoco(agentIdentifier) { MachineName = "old-agent", DeviceAgentVersion = "2.30.0.0", OSFamily = OSFamily.Windows, EnrollementState = EnrollementState.Enrolled };
                context.Create<DaoAgent>().Save(agent);
                agentId = agent.Id;
            }

            // gettasksqueue runs in the agent's request to the web manager's handler (the download
            // address of the deploy is made from it).
            var taskProcessEngine = new TaskProcessEngine();
            IList<Task> queue;
            // The application path a hosted web manager has (Mono's web configuration reads it).
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            System.Web.HttpContext.Current = new System.Web.HttpContext(
                new System.Web.HttpRequest(string.Empty, "https://manager.test/Handler.ashx/gettasksqueue", string.Empty),
                new System.Web.HttpResponse(new StringWriter()));
            try
            {
                using (var context = DaoContext.Create())
                {
                    queue = taskProcessEngine.TaskGetQueue(context.Transaction, agentIdentifier, 30, false, null);
                }
            }
            finally
            {
                System.Web.HttpContext.Current = null;
            }
            var deploy = Assert.Single(queue.SelectMany(x => x.Commands).OfType<PackageDeployCommand>());
            Assert.StartsWith("https://manager.test", deploy.Model.Path);

            using (var context = DaoContext.Create())
            {
                var error = new CommandResponse { WebGuid = deploy.WebGuid, Date = DateTime.Now, ResponseValue = new ModelError { MessageNumber = 1 } };
                Assert.True(UpdateEngineManager.ProcessResponse(context, agentIdentifier, error));
            }
            using (var context = DaoContext.Create(true))
            {
                var status = new Miletia.Manager.Engine.AgentAutomaticUpdate.AgentUpdateEngineDaoManager().GetAgentUpdateStatus(context, agentId);
                Assert.Equal(1, status.FailureCount);
                Assert.False(status.Processing);
            }
        }
    }
}
