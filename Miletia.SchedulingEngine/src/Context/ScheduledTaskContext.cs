using System;
using System.Linq;
using Quartz;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Scheduling;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.SchedulingEngine.Context
{
    /// <summary>
    /// The context of a scheduled task firing: publishes one occurrence of the task.
    /// </summary>
    internal class ScheduledTaskContext : SchedulingContext
    {
        internal ScheduledTaskContext(IScheduler scheduler, DaoTransaction transaction, string name)
            : base(scheduler, transaction, name)
        {
        }

        /// <summary>
        /// Publishes a copy of the scheduled task (entityId) to the devices of its configuration's
        /// groups, expiring after the configuration's timeout, and records it as the last occurrence.
        /// </summary>
        internal void ExecuteTaskJob(int entityId, IJobExecutionContext jobContext)
        {
            var source = Create<DaoScheduledTask>().Get(entityId);
            var configuration = source?.Configuration;
            if (configuration == null || !configuration.Enabled)
            {
                return;
            }

            var daoAgent = Create<DaoAgent>();
            var targets = configuration.GroupsGranted
                .SelectMany(group => daoAgent.GetAllAndRemoved(group))
                .Where(agent => !agent.Removed)
                .GroupBy(agent => agent.Id)
                .Select(x => x.First())
                .ToList();

            var task = new ScheduledTaskPoco(source) {Configuration = configuration};
            task.AssignedAgents.Clear();
            task.DateScheduled = (jobContext.ScheduledFireTimeUtc ?? DateTimeOffset.UtcNow).UtcDateTime;
            task.DateStop = ScheduleUtils.GetStopDate(configuration.Timeout, configuration.TimeoutUnit, task.DateScheduled);

            using (var publisher = new Publisher(this) {PublisherType = source.PublisherType, PublisherId = source.PublisherId})
            {
                publisher.PublishTask(task, targets);
            }

            configuration.LastEntity = task;
            Create<DaoSchedulingConfiguration>().SaveOrUpdate(configuration);
        }
    }
}
