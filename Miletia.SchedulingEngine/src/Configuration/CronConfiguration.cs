using System;
using System.Linq;
using Quartz;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.SchedulingEngine.Configuration
{
    /// <summary>
    /// Cron expressions of the scheduled tasks: checking and next occurrences (dates in UTC).
    /// </summary>
    public static class CronConfiguration
    {
        /// <summary>
        /// Checks a cron expression and gives it in the Quartz form: single spaces, a seconds field
        /// added to a five-field expression, and '?' for the day field left open.
        /// </summary>
        public static bool IsValidExpression(string cronExpression, out string cronExpressionClear)
        {
            cronExpressionClear = null;
            if (string.IsNullOrWhiteSpace(cronExpression))
            {
                return false;
            }

            var fields = cronExpression.Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (fields.Count == 5)
            {
                fields.Insert(0, "0");
            }

            // Quartz wants one of day-of-month and day-of-week to be '?'.
            if (fields.Count >= 6 && fields[3] != "?" && fields[5] != "?")
            {
                if (fields[5] == "*")
                {
                    fields[5] = "?";
                }
                else if (fields[3] == "*")
                {
                    fields[3] = "?";
                }
            }

            var clear = string.Join(" ", fields);
            if (!CronExpression.IsValidExpression(clear))
            {
                return false;
            }

            cronExpressionClear = clear;
            return true;
        }

        /// <summary>
        /// The expression as users write it: the seconds field IsValidExpression adds (0) is
        /// dropped and an open day field '?' reads '*' again.
        /// </summary>
        public static string GetShortExpression(string cronExpression)
        {
            if (string.IsNullOrWhiteSpace(cronExpression))
            {
                return cronExpression;
            }

            var fields = cronExpression.Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (fields.Count == 6 && fields[0] == "0")
            {
                fields.RemoveAt(0);
            }

            return string.Join(" ", fields.Select(x => x == "?" ? "*" : x));
        }

        /// <summary>
        /// The first occurrence on or after start. False with no date when there is none, false
        /// with the date when it falls after the stop date (MinValue: no stop date).
        /// </summary>
        public static bool TryGetNextOccurrence(string cronExpression, DateTime stopDate, DateTime start, TimeZoneInfo timezone, out DateTime? nextOccurrence)
        {
            nextOccurrence = null;
            string clear;
            if (!IsValidExpression(cronExpression, out clear))
            {
                return false;
            }

            var expression = new CronExpression(clear) {TimeZone = timezone ?? TimeZoneInfo.Utc};
            var from = new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Utc)).AddSeconds(-1);
            nextOccurrence = expression.GetTimeAfter(from)?.UtcDateTime;

            return nextOccurrence.HasValue && (stopDate == DateTime.MinValue || nextOccurrence.Value <= stopDate);
        }

        /// <summary>
        /// The next occurrence of a stored configuration from now (or from its start date when later).
        /// </summary>
        public static bool TryGetNextOccurrence(SchedulingCronConfiguration configuration, out TimeZoneInfo timezone, out DateTime? nextOccurrence)
        {
            timezone = TimeZoneInfoUtils.FindTimezone(configuration.Timezone);
            var start = configuration.StartDate > DateTime.UtcNow ? configuration.StartDate : DateTime.UtcNow;

            return TryGetNextOccurrence(configuration.CronExpression, configuration.EndDate, start, timezone, out nextOccurrence);
        }
    }
}
