using System;
using Quartz;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.SchedulingEngine.Configuration
{
    /// <summary>
    /// Interval schedules of the recurring tasks: next occurrences (dates in UTC) and the Quartz unit.
    /// </summary>
    public static class IntervalConfiguration
    {
        internal static IntervalUnit ToIntervalUnit(TimeUnit unit)
        {
            switch (unit)
            {
                case TimeUnit.Minute: return IntervalUnit.Minute;
                case TimeUnit.Hour: return IntervalUnit.Hour;
                case TimeUnit.Day: return IntervalUnit.Day;
                case TimeUnit.Week: return IntervalUnit.Week;
                case TimeUnit.Month: return IntervalUnit.Month;
                case TimeUnit.Year: return IntervalUnit.Year;
                default: throw new NotSupportedException($"The interval unit {unit} is not supported");
            }
        }

        /// <summary>
        /// The first occurrence, counted from start, that is not before start nor before now. False
        /// with no date when there is none, false with the date when it falls after the stop date
        /// (MinValue: no stop date).
        /// </summary>
        public static bool TryGetNextOccurrence(int interval, TimeUnit intervalUnit, DateTime stopDate, DateTime start, TimeZoneInfo timezone, out DateTime? nextOccurrence)
        {
            nextOccurrence = null;
            if (interval <= 0 || intervalUnit == TimeUnit.None)
            {
                return false;
            }

            var startUtc = DateTime.SpecifyKind(start, DateTimeKind.Utc);
            var trigger = TriggerBuilder.Create()
                .StartAt(startUtc)
                .WithCalendarIntervalSchedule(x => x.WithInterval(interval, ToIntervalUnit(intervalUnit)).InTimeZone(timezone ?? TimeZoneInfo.Utc))
                .Build();
            var from = startUtc > DateTime.UtcNow ? startUtc : DateTime.UtcNow;
            nextOccurrence = trigger.GetFireTimeAfter(new DateTimeOffset(from).AddSeconds(-1))?.UtcDateTime;

            return nextOccurrence.HasValue && (stopDate == DateTime.MinValue || nextOccurrence.Value <= stopDate);
        }

        /// <summary>
        /// The next occurrence of a stored configuration from now.
        /// </summary>
        public static bool TryGetNextOccurrence(SchedulingIntervalConfiguration configuration, out TimeZoneInfo timezone, out DateTime? nextOccurrence)
        {
            timezone = TimeZoneInfoUtils.FindTimezone(configuration.Timezone);

            return TryGetNextOccurrence(configuration.Interval, configuration.IntervalUnit, configuration.EndDate, configuration.StartDate, timezone, out nextOccurrence);
        }
    }
}
