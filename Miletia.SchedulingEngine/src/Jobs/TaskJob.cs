/*
 * Wraps a task record and an action so that, when the job's trigger fires, the action runs on that
 * task with the given logger. Scheduler uses it to run TaskHelper's obsolete and published
 * transitions. The job's name is the action's method name.
 */
using System;
using Miletia.Common.Logging;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.SchedulingEngine.Jobs
{
    internal class TaskJob : Job
    {
        private readonly TaskPoco _task;
        private readonly Action<TaskPoco, ILogger> _action;

        public override string Name => _action.Method.Name;

        public TaskJob(TaskPoco task, Action<TaskPoco, ILogger> action, ILogger logger)
            : base(logger)
        {
            // Checked up front because Name and OnTriggerFired both dereference the action.
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            _task = task;
            _action = action;
        }

        protected override void OnTriggerFired(DateTimeOffset jobFireTime, ILogger logger)
        {
            _action(_task, logger);
        }
    }
}
