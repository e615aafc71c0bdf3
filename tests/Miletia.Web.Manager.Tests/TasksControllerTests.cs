using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Web.Mvc;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models.Common;
using Miletia.Controllers.Web.Common.Data;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.SchedulingEngine;
using Miletia.Web.Manager.Controllers;
using Newtonsoft.Json;
using Xunit;

namespace Miletia.Web.Manager.Tests
{
    /// <summary>
    /// The publish dialog of a signed-in user sends the task being built to the devices selected.
    /// </summary>
    [Collection("WebManager")]
    public class TasksControllerTests
    {
        private static readonly Lazy<bool> SchedulerStarted = new Lazy<bool>(() =>
        {
            ((IDaoExtension)Scheduler.CreateInstance()).Start();
            return true;
        });

        private readonly WebManagerFixture _manager;

        public TasksControllerTests(WebManagerFixture manager)
        {
            _manager = manager;
            _manager.SetConfig("2fa_required", "false");
        }

        /// <summary>
        /// Signs the stored user in and gives the browser's session id, the user and its data
        /// session (the current task and the device selection).
        /// </summary>
        public static DataSession SignIn(WebManagerFixture manager, string login, out string sessionId)
        {
            AccountControllerTests.StoreUser(login, login + "-Pass-1");
            sessionId = Guid.NewGuid().ToString("N");
            AccountControllerTests.Login(manager, login, login + "-Pass-1", sessionId);
            var data = new DataSession();
            manager.Application.Application["DATA_" + login] = data;
            return data;
        }

        [Fact]
        public void TaskPublishedOnTheSelectedDeviceReachesItsQueue()
        {
            // The application's start runs the scheduling engine the publisher plans tasks with.
            _ = SchedulerStarted.Value;
            var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-publish", EnrollementState = EnrollementState.Enrolled };
            using (var context = DaoContext.Create())
            {
                agent.Group = context.Create<DaoGroupManual>().GetRootGroup();
                context.Create<DaoAgent>().Save(agent);
            }

            var data = SignIn(_manager, "ctrl2-tasks", out var sessionId);
            data.SelectedAgents.Add(agent.AgentIdentifier);
            var command = new StartPersistantModeCommand { Model = new StartPersistantModeModel() };
            data.CurrentTaskWeb = new TaskPoco { Commands = new List<CommandPoco> { new CommandPoco { BinaryCommand = command, CommandType = command.GetType().ToString(), Guid = Guid.NewGuid() } } };
            var taskInfo = JsonConvert.SerializeObject(new { TaskName = "ctrl2-published", TaskType = 0, TaskStopDate = DateTime.UtcNow.AddDays(1) });

            var result = MvcCall.Invoke(_manager.Application, new TasksController(), "Tasks", "PublishOnSelectedDevices", "POST",
                new GenericPrincipal(new GenericIdentity("ctrl2-tasks", "Forms"), new[] { "multiView_right" }), sessionId, "taskInfo", taskInfo);

            Assert.True(((Tuple<bool, bool, bool, Guid>)Assert.IsType<JsonResult>(result).Data).Item1);
            // The publication runs on its own thread: the device's queue gets the task shortly.
            const string queued = "SELECT COUNT(*) FROM wp_task_assigned ta JOIN wp_task t ON t.Id = ta.Task_Id JOIN wp_agent a ON a.Id = ta.Agent_Id WHERE a.MachineName = 'pc-publish' AND t.Name = 'ctrl2-published'";
            for (int i = 0; i < 100 && _manager.Scalar(queued) == 0; i++)
            {
                Thread.Sleep(200);
            }
            Assert.Equal(1, _manager.Scalar(queued));
        }

        [Fact]
        public void CompletedOccurrenceOfARecurrentTaskIsNotMarkedObsolete()
        {
            _ = SchedulerStarted.Value;
            var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "pc-recurrent", EnrollementState = EnrollementState.Enrolled };
            ConfigurationTaskRecurrent completed, unfinished;
            using (var context = DaoContext.Create())
            {
                agent.Group = context.Create<DaoGroupManual>().GetRootGroup();
                context.Create<DaoAgent>().Save(agent);
                completed = Recurrent(context, agent, "ctrl2-recurrent-done", TaskPoco.TaskResponseState.Completed);
                unfinished = Recurrent(context, agent, "ctrl2-recurrent-late", TaskPoco.TaskResponseState.Published);
            }

            // The web manager's pulse: each due occurrence is published and the one before leaves.
            new Miletia.Web.Manager.Pulse.TaskRecurrentObserver().Tick();

            using (var context = DaoContext.Create(true))
            {
                var daoTask = context.Create<Miletia.Dao.Repository.Tasks.DaoTask>();
                Assert.Equal(TaskPoco.TaskResponseState.Completed, daoTask.Get(completed.PreviousTask.Id).State);
                Assert.Equal(TaskPoco.TaskResponseState.Obsolete, daoTask.Get(unfinished.PreviousTask.Id).State);
            }
        }

        [Fact]
        public void PendingTaskStoppedFromTheHistoryIsStoredStopped()
        {
            var task = new TaskPoco { Name = "ctrl2-stopped", DateScheduled = DateTime.UtcNow, DateStop = DateTime.UtcNow.AddDays(1), State = TaskPoco.TaskResponseState.Pending };
            using (var context = DaoContext.Create())
            {
                context.Create<Miletia.Dao.Repository.Tasks.DaoTask>().Save(task);
            }
            SignIn(_manager, "ctrl2-history", out var sessionId);

            MvcCall.Invoke<HistoryTasksController>(_manager.Application, "StopTask", "POST",
                new GenericPrincipal(new GenericIdentity("ctrl2-history", "Forms"), new[] { "taskList_settings" }), sessionId, "id", task.Id.ToString());

            using (var context = DaoContext.Create(true))
            {
                Assert.Equal(TaskPoco.TaskResponseState.Stopped, context.Create<Miletia.Dao.Repository.Tasks.DaoTask>().Get(task.Id).State);
            }
        }

        [Fact]
        public void ARecurrentTickThatFailsLeavesTheObserverAvailable()
        {
            var observer = new Miletia.Web.Manager.Pulse.TaskRecurrentObserver();
            // A database error: the recurrences' table is missing for this tick.
            _manager.Scalar("RENAME TABLE wp_task_config_recurrent TO wp_task_config_recurrent_away");
            try
            {
                Assert.False(observer.Tick());
            }
            finally
            {
                _manager.Scalar("RENAME TABLE wp_task_config_recurrent_away TO wp_task_config_recurrent");
            }
            Assert.True(observer.IsAvailable);
        }

        /// <summary>
        /// A daily recurrence whose previous occurrence (in the given state) stopped an hour ago
        /// and whose next one is due.
        /// </summary>
        private static ConfigurationTaskRecurrent Recurrent(DaoContext context, AgentPoco agent, string name, TaskPoco.TaskResponseState previousState)
        {
            var now = DateTime.Now;
            var configuration = new ConfigurationTaskRecurrent { DateStart = now.AddDays(-2), DateStop = now.AddDays(5), Active = true, Unit = RecurrentUnit.Day, ValueUnit = 1, ExpirationUnit = RecurrentUnit.Day, ExpirationValueUnit = 1 };
            TaskRecurrentPoco Occurrence(DateTime start, TaskPoco.TaskResponseState state)
            {
                var task = new TaskRecurrentPoco { Name = name, Configuration = configuration, DateScheduled = start, DateStop = start.AddDays(1), State = state };
                var sleep = new SleepCommand { Model = new SleepModel { Duration = 1 }, WebGuid = Guid.NewGuid() };
                task.Commands.Add(new CommandPoco { BinaryCommand = sleep, CommandType = typeof(SleepCommand).ToString(), Guid = sleep.WebGuid });
                task.AssignedAgents.Add(new TaskAssignedPoco(agent, task));
                return task;
            }
            configuration.PreviousTask = Occurrence(now.AddDays(-1).AddHours(-1), previousState);
            configuration.NextTask = Occurrence(now.AddMinutes(-1), TaskPoco.TaskResponseState.Scheduled);
            context.Create<Miletia.Dao.Repository.Tasks.DaoConfigurationTaskRecurrent>().Save(configuration);
            return configuration;
        }
    }
}
