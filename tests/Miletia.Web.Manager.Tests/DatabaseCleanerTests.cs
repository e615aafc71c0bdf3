using System;
using System.Globalization;
using System.Reflection;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models.Common;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Tests;
using Miletia.Web.Manager.Pulse;
using Xunit;

namespace Miletia.Web.Manager.Tests
{
    [Collection("WebManager")]
    public class DatabaseCleanerTests
    {
        private readonly WebManagerFixture _manager;

        public DatabaseCleanerTests(WebManagerFixture manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// An ended task with one command and its response from the agent.
        /// </summary>
        private static int StoreEndedTask(DaoContext context, AgentPoco agent, TaskPoco task, DateTime end)
        {
            var command = new EndPersistantModeCommand { Model = new EndPersistantModeModel(), WebGuid = Guid.NewGuid() };
            var commandPoco = new CommandPoco { BinaryCommand = command, CommandType = typeof(EndPersistantModeCommand).ToString(), Guid = command.WebGuid };
            task.Name = "cleaned";
            task.DateScheduled = end.AddHours(-1);
            task.DateEnd = end;
            task.DateStop = end;
            task.State = TaskPoco.TaskResponseState.Ended;
            task.Commands.Add(commandPoco);
            var assigned = new TaskAssignedPoco(agent, task);
            task.AssignedAgents.Add(assigned);
            context.Create<DaoTask>().Save(task);
            context.Create<DaoCommandResponse>().Save(new CommandResponsePoco { Command = commandPoco, TaskAssigned = assigned, DateStart = end, DateStop = end });
            return task.Id;
        }

        private long Rows(string table, string column, int taskId) => _manager.Scalar($"SELECT COUNT(*) FROM {table} WHERE {column} = {taskId}");

        [Fact]
        public void CleanerDeletesAnEndedTaskPastItsRetentionWithItsCommandsAndResponses()
        {
            int oldTaskId;
            int recentTaskId;
            using (var context = DaoContext.Create())
            {
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "cleaned-agent" };
                context.Create<DaoAgent>().Save(agent);
                // A scheduled occurrence: its row in wp_scheduled_task keeps a foreign key on the task.
                oldTaskId = StoreEndedTask(context, agent, new ScheduledTaskPoco(), DateTime.UtcNow.AddDays(-60));
                recentTaskId = StoreEndedTask(context, agent, new TaskPoco(), DateTime.UtcNow.AddDays(-1));
            }
            _manager.SetConfig("clean_enabled", "true");
            _manager.SetConfig("clean_tasks", "true");
            _manager.SetConfig("clean_ended_tasks", "true");
            _manager.SetConfig("clean_task_max_days", "30");
            // The cleaner runs daily at clean_time (hours and minutes): the next minute, planned as
            // the Options page plans it after saving the settings.
            _manager.SetConfig("clean_time", DateTime.Now.AddMinutes(1).ToString("H:mm", CultureInfo.InvariantCulture));
            DatabaseCleaner.CreateInstance().UpdateNextCleanTime(out _);

            Assert.True(TestDatabase.WaitFor(() => Rows("wp_task", "Id", oldTaskId) == 0, 90));
            Assert.Equal(0, Rows("wp_task_command", "Task_Id", oldTaskId));
            Assert.Equal(0, Rows("wp_task_command_response", "Task_Id", oldTaskId));
            Assert.Equal(1, Rows("wp_task", "Id", recentTaskId));
            Assert.Equal(1, Rows("wp_task_command", "Task_Id", recentTaskId));
            Assert.Equal(1, Rows("wp_task_command_response", "Task_Id", recentTaskId));
        }

        [Fact]
        public void ARunThatFailsLeavesTheNextRunToClean()
        {
            int taskId;
            using (var context = DaoContext.Create())
            {
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "cleaned-after-error" };
                context.Create<DaoAgent>().Save(agent);
                taskId = StoreEndedTask(context, agent, new TaskPoco(), DateTime.UtcNow.AddDays(-60));
            }
            _manager.SetConfig("clean_tasks", "true");
            _manager.SetConfig("clean_ended_tasks", "true");
            _manager.SetConfig("clean_task_max_days", "30");
            var run = typeof(DatabaseCleaner).GetMethod("CleanDatabase", BindingFlags.Instance | BindingFlags.NonPublic);

            // A database error in the first step: its table is missing for this run.
            _manager.Scalar("RENAME TABLE wp_notification_center TO wp_notification_away");
            try
            {
                run.Invoke(DatabaseCleaner.CreateInstance(), new object[] { null });
            }
            finally
            {
                _manager.Scalar("RENAME TABLE wp_notification_away TO wp_notification_center");
            }
            Assert.Equal(1, Rows("wp_task", "Id", taskId));

            run.Invoke(DatabaseCleaner.CreateInstance(), new object[] { null });
            Assert.Equal(0, Rows("wp_task", "Id", taskId));
        }
    }
}
