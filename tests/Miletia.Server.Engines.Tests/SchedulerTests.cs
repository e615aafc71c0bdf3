using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Commands.Common;
using Miletia.Common.Models.Common;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Scheduling;
using Miletia.Dao.Repository.Tasks;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.SchedulingEngine;
using Miletia.Tests;
using Xunit;

namespace Miletia.Server.Engines.Tests
{
    [Collection("Engines database")]
    public class SchedulerTests
    {
        private static CommandPoco Command()
        {
            var command = new EndPersistantModeCommand { Model = new EndPersistantModeModel(), WebGuid = Guid.NewGuid() };
            return new CommandPoco { BinaryCommand = command, CommandType = typeof(EndPersistantModeCommand).ToString(), Guid = command.WebGuid };
        }

        [Fact]
        public void StartMarksAnExpiredTaskObsoleteAndACronConfigurationPublishesOccurrences()
        {
            int taskId;
            using (var context = DaoContext.Create())
            {
                var agent = new AgentPoco(Guid.NewGuid()) { MachineName = "late-agent" };
                context.Create<DaoAgent>().Save(agent);
                var task = new TaskPoco { Name = "Late", DateScheduled = DateTime.UtcNow.AddHours(-2), DateStop = DateTime.UtcNow.AddMinutes(-1), State = TaskPoco.TaskResponseState.Published };
                task.Commands.Add(Command());
                task.AssignedAgents.Add(new TaskAssignedPoco(agent, task) { Waiting = true });
                context.Create<DaoTask>().Save(task);
                taskId = task.Id;
            }

            var scheduler = Scheduler.CreateInstance();
            ((IDaoExtension)scheduler).Start();

            Assert.True(TestDatabase.WaitFor(() =>
            {
                using (var context = DaoContext.Create(true))
                {
                    return context.Create<DaoTask>().Get(taskId).State == TaskPoco.TaskResponseState.Obsolete;
                }
            }));

            SchedulingCronConfiguration configuration;
            using (var context = DaoContext.Create())
            {
                var group = new GroupManual { Name = "Cron" };
                context.Create<DaoGroupManual>().Save(group);
                context.Create<DaoAgent>().Save(new AgentPoco(Guid.NewGuid()) { MachineName = "cron-agent", Group = group, EnrollementState = EnrollementState.Enrolled });

                var source = new ScheduledTaskPoco { Name = "Every second", DateScheduled = DateTime.UtcNow, State = TaskPoco.TaskResponseState.Completed };
                source.Commands.Add(Command());
                context.Create<DaoScheduledTask>().Save(source);
                configuration = new SchedulingCronConfiguration
                {
                    Identifier = Guid.NewGuid(),
                    CronExpression = "* * * * * ?",
                    EntityType = EntityType.Task,
                    EntityId = source.Id,
                    StartDate = DateTime.UtcNow,
                    EndDate = DateTime.UtcNow.AddHours(1),
                    Timeout = 1,
                    TimeoutUnit = TimeUnit.Hour,
                    Timezone = "UTC",
                    GroupsGranted = new List<GroupManual> { group }
                };
                source.Configuration = configuration;
                context.Create<DaoScheduledTask>().SaveOrUpdate(source);
            }

            Assert.True(scheduler.StartConfiguration(configuration));

            Assert.True(TestDatabase.WaitFor(() =>
            {
                using (var context = DaoContext.Create(true))
                {
                    var occurrences = context.Create<DaoScheduledTask>().GetAll(configuration).Where(x => x.Id != configuration.EntityId).ToList();
                    return occurrences.Any(x => x.AssignedAgents.Count == 1 && x.DateStop > x.DateScheduled);
                }
            }));
            scheduler.StopConfiguration(configuration);
            // The engine has no stop of its own; its Quartz threads would keep the test domain from unloading.
            foreach (var quartz in new Quartz.Impl.StdSchedulerFactory().GetAllSchedulers().Result)
            {
                quartz.Shutdown(false).Wait();
            }
        }
    }
}
