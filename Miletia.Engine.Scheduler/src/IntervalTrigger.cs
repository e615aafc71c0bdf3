using System;
using System.Text;

namespace Miletia.Engine.Scheduler
{
    /// <summary>
    ///     Represents an interval trigger to use when schedule a job
    /// </summary>
    public sealed class IntervalTrigger
    {
        /// <summary>
        ///     Gets/Sets the time interval. (Days | Hours | Minutes | Seconds)
        /// </summary>
        public TimeSpan IntervalTime { get; set; }

        /// <summary>
        ///     Gets/Sets the start time (in UTC)
        /// </summary>
        public DateTime? StartTime { get; set; }

        /// <summary>
        ///     Gets/Sets the end time  (in UTC)
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        ///     Returns a string representation of the trigger
        /// </summary>
        /// <returns> A string</returns>
        public override string ToString()
        {
            var builder = new StringBuilder();

            // StartTime and EndTime are kept in UTC but are shown here in local time; a missing
            // start reads as "now" and a missing end as "For ever".
            builder.Append("From " + (StartTime.HasValue ? $"{StartTime.Value.ToLocalTime():G}" : "now") + " | Each ");

            // Each part is written only when it is non-zero, so 1 day 2 hours reads "1 day(s) 2
            // hour(s)", and milliseconds never appear.
            if (IntervalTime.Days > 0)
            {
                builder.Append($"{IntervalTime.Days} day(s) ");
            }

            if (IntervalTime.Hours > 0)
            {
                builder.Append($"{IntervalTime.Hours} hour(s) ");
            }

            if (IntervalTime.Minutes > 0)
            {
                builder.Append($"{IntervalTime.Minutes} minute(s) ");
            }

            if (IntervalTime.Seconds > 0)
            {
                builder.Append($"{IntervalTime.Seconds} second(s) ");
            }

            builder.Append("| " + (EndTime.HasValue ? $"Until {EndTime.Value.ToLocalTime():G}" : "For ever"));

            return builder.ToString();
        }
    }
}
