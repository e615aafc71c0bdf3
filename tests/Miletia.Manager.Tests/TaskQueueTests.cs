using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models;
using Miletia.Common.Models.Common;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Engine;
using Miletia.Manager.Queue;
using Miletia.SchedulingEngine;
using Miletia.Tests;
using Xunit;

namespace Miletia.Manager.Tests
{
    [Collection("Manager database")]
    public class TaskQueueTests
    {
        [Fact]
        public void PublishedTaskIsQueuedForTheAgentAcknowledgedAndItsResponseStored()
        {
            var agentIdentifier = Guid.NewGuid();
            var sleep = new SleepCommand { Model = new SleepModel { Duration = 1 }, WebGuid = Guid.NewGuid() };
            int taskId;
            using (var context = DaoContext.Create())
            {
                var agent = new AgentPoco(agentIdentifier) { MachineName = "tasks-agent", DeviceAgentVersion = "2.30.0.0", EnrollementState = EnrollementState.Enrolled };
                context.Create<DaoAgent>().Save(agent);
                var task = new TaskPoco { Name = "Sleep" };
                task.Commands.Add(new CommandPoco { BinaryCommand = sleep, CommandType = typeof(SleepCommand).ToString(), Guid = sleep.WebGuid });
                new Publisher(context) { PublisherType = PublisherType.User }.PublishTask(task, agent);
                taskId = task.Id;
            }

            // gettasksqueue, ackcommands and sendresponse as the web manager's handler runs them.
            var taskProcessEngine = new TaskProcessEngine();
            IList<Task> queue;
            using (var context = DaoContext.Create())
            {
                queue = taskProcessEngine.TaskGetQueue(context.Transaction, agentIdentifier, 30, false, null);
            }
            // Beside it, the engine may add its own pulse settings command (all-F WebGuid).
            var queued = Assert.Single(queue.SelectMany(x => x.Commands), x => x.WebGuid == sleep.WebGuid);

            using (var context = DaoContext.Create())
            {
                var guids = new List<Guid> { queued.WebGuid };
                Assert.True(UpdateEngineManager.AckEngine(agentIdentifier, guids) & new CommandProcessEngine().ProcessAckCommands(context.Transaction, agentIdentifier, guids));
            }
            using (var context = DaoContext.Create(true))
            {
                var acknowledged = Response(context, agentIdentifier, sleep.WebGuid);
                Assert.True(acknowledged.Persisted && acknowledged.Ack);
            }

            var response = new CommandResponse { WebGuid = sleep.WebGuid, Date = DateTime.Now, ResponseValue = new SleepModel { Duration = 1 } };
            Assert.True(AgentTaskResponseEngine.Instance.Add(new AgentTaskResponse { AgentIdentifier = agentIdentifier, Response = response }));
            taskProcessEngine.StartTaskResponseThread();

            Assert.True(TestDatabase.WaitFor(() => TaskState(taskId) == TaskPoco.TaskResponseState.Completed));
            using (var context = DaoContext.Create(true))
            {
                var stored = Response(context, agentIdentifier, sleep.WebGuid);
                Assert.Equal(ResponseState.CommandResponse, stored.ResponseState);
                Assert.NotNull(stored.Result);
                // The command has ended for the agent.
                Assert.False(stored.TaskAssigned.Running);
            }
        }

        [Fact]
        public void ErrorResponsesFailTheTaskOnceEveryAgentHasAnswered()
        {
            var sleep = new SleepCommand { Model = new SleepModel { Duration = 1 }, WebGuid = Guid.NewGuid() };
            var agents = new[] { Guid.NewGuid(), Guid.NewGuid() };
            int taskId;
            using (var context = DaoContext.Create())
            {
                var targets = agents.Select(x => new AgentPoco(x) { MachineName = "failing-" + x.ToString("N").Substring(0, 8), DeviceAgentVersion = "2.30.0.0", EnrollementState = EnrollementState.Enrolled }).ToList();
                targets.ForEach(x => context.Create<DaoAgent>().Save(x));
                var task = new TaskPoco { Name = "Sleep" };
                task.Commands.Add(new CommandPoco { BinaryCommand = sleep, CommandType = typeof(SleepCommand).ToString(), Guid = sleep.WebGuid });
                new Publisher(context) { PublisherType = PublisherType.User }.PublishTask(task, targets);
                taskId = task.Id;
            }
            var taskProcessEngine = new TaskProcessEngine();
            foreach (var agent in agents)
            {
                using (var context = DaoContext.Create())
                {
                    Assert.Contains(taskProcessEngine.TaskGetQueue(context.Transaction, agent, 30, false, null).SelectMany(x => x.Commands), x => x.WebGuid == sleep.WebGuid);
                }
            }

            // The first agent fails; the second has taken the command and not answered yet.
            var error = new CommandResponse { WebGuid = sleep.WebGuid, Date = DateTime.Now, ResponseValue = new ModelError { MessageNumber = 1 } };
            Assert.True(AgentTaskResponseEngine.Instance.Add(new AgentTaskResponse { AgentIdentifier = agents[0], Response = error }));
            taskProcessEngine.StartTaskResponseThread();
            Assert.True(TestDatabase.WaitFor(() => TaskState(taskId) == TaskPoco.TaskResponseState.Processing));

            Assert.True(AgentTaskResponseEngine.Instance.Add(new AgentTaskResponse { AgentIdentifier = agents[1], Response = error }));
            taskProcessEngine.StartTaskResponseThread();
            Assert.True(TestDatabase.WaitFor(() => TaskState(taskId) == TaskPoco.TaskResponseState.Failed));
            using (var context = DaoContext.Create(true))
            {
                Assert.All(agents, x => Assert.True(Response(context, x, sleep.WebGuid).ResponseState.IsErrorState()));
            }
        }

        [Fact]
        public void UnenrolmentCommandReachesTheAgentAndUnenrolsIt()
        {
            var agentIdentifier = Guid.NewGuid();
            var unlist = new UnlistmentCommand { WebGuid = Guid.NewGuid() };
            using (var context = DaoContext.Create())
            {
                // As Licenses unenrols a device: it waits for its unenrolment, the command is published to it.
                var agent = new AgentPoco(agentIdentifier) { MachineName = "leaving-agent", DeviceAgentVersion = "2.30.0.0", EnrollementState = EnrollementState.PendingUneslistment };
                context.Create<DaoAgent>().Save(agent);
                var task = new TaskPoco(new CommandPoco { BinaryCommand = unlist, Guid = unlist.WebGuid, CommandType = typeof(UnlistmentCommand).ToString() }) { Hidden = true };
                new Publisher(context) { PublisherType = PublisherType.Uninstall }.PublishTask(task, new List<AgentPoco> { agent });
            }

            using (var context = DaoContext.Create())
            {
                var queue = new TaskProcessEngine().TaskGetQueue(context.Transaction, agentIdentifier, 30, false, null);
                Assert.Single(queue.SelectMany(x => x.Commands).OfType<UnlistmentCommand>(), x => x.WebGuid == unlist.WebGuid);
            }
            // The agent then unlists itself.
            using (var context = DaoContext.Create())
            {
                Assert.True(new EnlistmentManager(Miletia.Common.Web.GlobalCommon.Instance).UnlistAgent(agentIdentifier, unlist.WebGuid, context.Transaction));
            }
            using (var context = DaoContext.Create(true))
            {
                Assert.Equal(EnrollementState.Unenrolled, context.Create<DaoAgent>().Get(agentIdentifier).EnrollementState);
            }
        }

        private static TaskPoco.TaskResponseState TaskState(int taskId)
        {
            using (var context = DaoContext.Create(true))
            {
                return context.Create<DaoTask>().Get(taskId).State;
            }
        }

        private static CommandResponsePoco Response(DaoContext context, Guid agentIdentifier, Guid commandGuid)
        {
            var agent = context.Create<DaoAgent>().Get(agentIdentifier);
            return context.Create<DaoCommandResponse>().Get(agent, commandGuid);
        }
    }
}
