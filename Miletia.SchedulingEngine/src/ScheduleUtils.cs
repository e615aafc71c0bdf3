/*
 * Turns a count and a TimeUnit into a date offset from a given date. Scheduling code uses it to
 * work out when something stops.
 */
using System;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.SchedulingEngine
{
    internal static class ScheduleUtils
    {
        /// <summary>
        /// Creates the "from to" range.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        /// <param name="timeoutUnit">The time unit.</param>
        /// <param name="scheduled">The scheduled date.</param>
        internal static DateTime GetStopDate(int timeout, TimeUnit timeoutUnit, DateTime scheduled)
        {
            DateTime stopDate;

            // The result keeps the Kind of scheduled, and a negative timeout moves the date
            // backwards.
            switch (timeoutUnit)
            {
                case TimeUnit.Minute:
                    stopDate = scheduled.AddMinutes(timeout);
                    break;

                case TimeUnit.Hour:
                    stopDate = scheduled.AddHours(timeout);
                    break;

                case TimeUnit.Day:
                    stopDate = scheduled.AddDays(timeout);
                    break;

                case TimeUnit.Week:
                    // Weeks become days: timeout 2 gives AddDays(14).
                    stopDate = scheduled.AddDays(timeout * 7);
                    break;

                case TimeUnit.Month:
                    // AddMonths clamps to the month's last day: Jan 31 plus 1 month gives Feb 28,
                    // or Feb 29 in a leap year.
                    stopDate = scheduled.AddMonths(timeout);
                    break;

                case TimeUnit.Year:
                    stopDate = scheduled.AddYears(timeout);
                    break;

                default:
                    // Any TimeUnit value without a case here is rejected rather than given a
                    // default.
                    throw new NotSupportedException($"The timeout unit {timeoutUnit} is not supported");
            }

            return stopDate;
        }
    }
}
