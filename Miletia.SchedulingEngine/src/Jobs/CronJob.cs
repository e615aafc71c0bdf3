/*
 * Builds the Quartz trigger for a job that fires on a cron expression; JobBase.Schedule calls this
 * trigger hook. The trigger starts at the configured start date, or at the current UTC time when
 * none is set. It stops at the optional end date, and the cron expression is read in the
 * configured time zone.
 */
using System;
using Quartz;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.SchedulingEngine.Configuration;

namespace Miletia.SchedulingEngine.Jobs
{
    internal class CronJob : JobBase
    {
        #region Fields

        private readonly CronJobConfiguration _configuration;

        #endregion

        #region Constructors

        internal CronJob(IScheduler scheduler, CronJobConfiguration configuration, Guid identifier, Int32 entityId, EntityType entityType)
            : base(scheduler, identifier, entityId, entityType)
        {
            _configuration = configuration;
        }

        #endregion

        #region Methods

        protected override TriggerBuilder CreateTrigger()
        {
            var trigger = TriggerBuilder.Create()
                .StartAt(_configuration.StartDate ?? DateTime.UtcNow)
                .EndAt(_configuration.EndDate)
                .WithCronSchedule(_configuration.CronExpression, x =>
                {
                    // Fire times missed while the scheduler could not run them are not replayed;
                    // the trigger waits for its next regular cron time.
                    x.WithMisfireHandlingInstructionDoNothing();
                    x.InTimeZone(_configuration.Timezone);
                });

            return trigger;
        }

        #endregion
    }
}
