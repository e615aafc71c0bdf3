using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Miletia.Server.EndToEnd.Tests
{
    public class WebManagerEndToEndTests
    {
        private const string Grid = "page=1&rows=50&sidx=&sord=asc&filters=";

        [Fact]
        public void AgentEnrolledThroughTheWebManagerAnswersATaskPublishedThroughTheTasksController()
        {
            using (var manager = new WebManager())
            using (var agent = new Agent(manager))
            {
                manager.SignIn("Miletia-e2e-" + Guid.NewGuid().ToString("N"));
                agent.Start();

                // Its hello makes it a device to enrol (seats from the new database's trial).
                JToken device = null;
                Assert.True(WaitFor(() => (device = Rows(manager.Get("Licenses/GetDevices?" + Grid)).FirstOrDefault(x => (string)x["Hostname"] == Environment.MachineName)) != null, 180));
                manager.Post("Licenses/AddToSelection", ("agentIdentifiers", JsonConvert.SerializeObject(new[] { device["AgentIdentifier"] })));
                manager.Post("Licenses/EnrollSelectedDevices");

                // Enrolled at its next hello, it shows in the devices list.
                manager.Post("Devices/GetDevicesList", ("queryId", "0"));
                Assert.True(WaitFor(() => Rows(manager.Get("Devices/GetDevicesList?page=1&rows=50&sidx=&sord=asc")).Any(x => (string)x["AgentIdentifier"] == (string)device["AgentIdentifier"]), 180));

                // A task of one command published on the devices of the current view reaches the agent
                // through gettasksqueue; its response is stored and the task shows it ended without error.
                manager.Post("Toolbox/FreeSpaceModule");
                var taskInfo = JsonConvert.SerializeObject(new { TaskName = "e2e free space", TaskType = 0, TaskStopDate = DateTime.UtcNow.AddDays(1) });
                Assert.True((bool)JObject.Parse(manager.Post("Tasks/PublishOnCurrentView", ("taskInfo", taskInfo), ("queryId", "0"), ("groupId", "-1")))["Item1"]);
                JToken task = null;
                Assert.True(WaitFor(() => (task = Rows(manager.Get("HistoryTasks/GetHistory?" + Grid)).FirstOrDefault(x => (string)x["TaskName"] == "e2e free space")) != null, 60));
                JToken response = null;
                // The agent polls its queue once a pulse, 300 s for an enrolled agent (it takes no MQTT sync): a task
                // published just after a poll waits a whole pulse.
                Assert.True(WaitFor(() => (bool)(response = Rows(manager.Get("HistoryTasks/GetHistoryListAgents?" + Grid + "&taskId=" + task["TaskId"])).Single())["Ended"], 420), response?.ToString());
                Assert.False((bool)response["Error"]);
                Assert.Equal(Environment.MachineName, (string)response["MachineName"]);
            }
        }

        private static IEnumerable<JToken> Rows(string json) => JObject.Parse(json)["rows"] ?? Enumerable.Empty<JToken>();

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(2000);
            }
            return true;
        }
    }
}
