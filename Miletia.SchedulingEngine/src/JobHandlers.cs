using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.SchedulingEngine.Context;
using System;
using Quartz;

namespace Miletia.SchedulingEngine
{
    internal static class JobHandlers
    {
        internal static void JobFired(int entityId, EntityType entityType, IJobExecutionContext jobContext)
        {
            switch (entityType)
            {
                case EntityType.Task:
                    TaskFired(entityId, jobContext);
                    break;
                default:
                    // Only tasks are dispatched; any other entity type fails the fire with
                    // NotSupportedException rather than being ignored.
                    throw new NotSupportedException(string.Format("The type {0} is not yet supported !", entityType));
            }
        }

        /// <summary>
        /// Occurs when a job is fired whatever wthether or not this is a transfer or update job
        /// If the job is a transfer one, the task (the entityId) should already be validated again (for date restriction validation,...)
        /// </summary>
        /// <param name="entityId">The id of the task</param>
        /// <param name="jobContext">Quartz job context</param>
        private static void TaskFired(int entityId, IJobExecutionContext jobContext)
        {
            Utils.SetThreadName(string.Format("ScheduledTaskFired: {0}", entityId));
            // ReadOnly is cleared because running the task may write through this context;
            // disposing it ends the context even after a handled error.
            using (var context = new ScheduledTaskContext(jobContext.Scheduler, null, null) {ReadOnly = false})
            {
                try
                {
                    context.ExecuteTaskJob(entityId, jobContext);
                }
                catch (Exception ex)
                {
                    // Errors from the task run are handed to the context instead of rethrown, so
                    // Quartz never sees them as job failures.
                    context.ExceptionHandled(ex, null);
                }
            }
        }        
    }
}
