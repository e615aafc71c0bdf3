using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Command;
using Miletia.Common.Commands.Common;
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
                Assert.True(Response(context, agentIdentifier, sleep.WebGuid).Persisted);
            }

            var response = new CommandResponse { WebGuid = sleep.WebGuid, Date = DateTime.Now, ResponseValue = new SleepModel { Duration = 1 } };
            Assert.True(AgentTaskResponseEngine.Instance.Add(new AgentTaskResponse { AgentIdentifier = agentIdentifier, Response = response }));
            taskProcessEngine.StartTaskResponseThread();

            Assert.True(ManagerDatabase.WaitFor(() =>
            {
                using (var context = DaoContext.Create(true))
                {
                    return Response(context, agentIdentifier, sleep.WebGuid).ResponseState == ResponseState.CommandResponse;
                }
            }));
            using (var context = DaoContext.Create(true))
            {
                var stored = Response(context, agentIdentifier, sleep.WebGuid);
                Assert.NotNull(stored.Result);
                Assert.Equal(TaskPoco.TaskResponseState.Completed, context.Create<DaoTask>().Get(taskId).State);
            }
        }

        private static CommandResponsePoco Response(DaoContext context, Guid agentIdentifier, Guid commandGuid)
        {
            var agent = context.Create<DaoAgent>().Get(agentIdentifier);
            return context.Create<DaoCommandResponse>().Get(agent, commandGuid);
        }
    }
}
