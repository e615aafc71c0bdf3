/*
 * Builds the Quartz trigger for a job that repeats every N calendar units, such as every 2 months,
 * from a fixed start date until an optional end date. JobBase.Schedule calls this hook and builds
 * the result.
 */
using System;
using Quartz;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.SchedulingEngine.Configuration;

namespace Miletia.SchedulingEngine.Jobs
{
    internal class IntervalJob : JobBase
    {
        private readonly IntervalJobConfiguration _configuration;

        internal IntervalJob(IScheduler scheduler, IntervalJobConfiguration configuration, Guid identifier, Int32 entityId, EntityType entityType)
            : base(scheduler, identifier, entityId, entityType)
        {
            _configuration = configuration;
        }

        protected override TriggerBuilder CreateTrigger()
        {
            // A start date of unspecified kind is treated as local time by ToUniversalTime, then
            // widened to a DateTimeOffset with a zero offset.
            var date = (DateTimeOffset) _configuration.StartDate.ToUniversalTime();

            // With no end date the trigger has no end and keeps repeating.
            DateTimeOffset? endDate = _configuration.EndDate.HasValue
                ? _configuration.EndDate.Value.ToUniversalTime()
                : (DateTimeOffset?) null;

            var interval = _configuration.Interval;
            var unit = _configuration.IntervalUnit;

            var trigger = TriggerBuilder.Create()
                .StartAt(date)
                .EndAt(endDate)
                .WithCalendarIntervalSchedule(x =>
                {
                    // A calendar interval steps by real calendar units, so 1 Month from Jan 15
                    // gives Feb 15, then Mar 15, rather than a fixed count of days; the time zone
                    // below is the one used for those steps.
                    x.WithInterval(interval, unit);
                    x.WithMisfireHandlingInstructionDoNothing();
                    x.InTimeZone(_configuration.Timezone);
                });

            return trigger;
        }

    }
}
