/*
 * Decides whether a moment falls inside a weekly on/off period and converts a timestamp to an
 * agent's wall-clock time. The two helpers are meant to be chained: convert first, then test the
 * converted value against each period, because periods are compared by weekday and time of day
 * only.
 */
using System;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Monitoring;

namespace Miletia.MonitoringEngine
{
    internal static class OnOffMonitoringUtils
    {
        /// <summary>
        /// Same-day periods are handled first and multi-day periods after, with weekdays compared
        /// as DayOfWeek numbers (Sunday is 0). If start and end days match but the event falls on
        /// another weekday, neither block applies and the result is false.
        /// </summary>
        public static bool CheckIfInPeriod(OnlineOfflinePeriodPoco period, DateTime eventDateTime)
        {
            // Monday 08:00 to Monday 17:00 with an event on Monday at 12:00 returns true here, and
            // both bounds are inclusive.
            if (period.StartDay == period.EndDay && eventDateTime.DayOfWeek == period.StartDay)
            {
                if (period.StartTime.TimeOfDay != period.EndTime.TimeOfDay)
                {
                    if (eventDateTime.TimeOfDay >= period.StartTime.TimeOfDay)
                    {
                        if (eventDateTime.TimeOfDay <= period.EndTime.TimeOfDay)
                        {
                            return true;
                        }
                    }
                }

                // Equal start and end times of midnight cover the whole day, while other equal
                // times match nothing.
                if (period.StartTime.TimeOfDay == TimeSpan.Zero)
                {
                    if (period.StartTime.TimeOfDay == period.EndTime.TimeOfDay)
                    {
                        return true;
                    }
                }

                // An end time of midnight means until the end of the day, so Monday 22:00 to
                // Monday 00:00 accepts Monday 23:30.
                if (period.StartTime.TimeOfDay != period.EndTime.TimeOfDay)
                {
                    if (eventDateTime.TimeOfDay >= period.StartTime.TimeOfDay)
                    {
                        if (period.EndTime.TimeOfDay == TimeSpan.Zero)
                        {
                            return true;
                        }
                    }
                }
            }

            // On the start day only times from the start time onwards count, and on the end day
            // only times up to the end time count.
            if (period.StartDay != period.EndDay)
            {
                if (eventDateTime.DayOfWeek == period.StartDay)
                {
                    if (eventDateTime.TimeOfDay >= period.StartTime.TimeOfDay)
                    {
                        return true;
                    }
                }

                if (eventDateTime.DayOfWeek == period.EndDay)
                {
                    if (eventDateTime.TimeOfDay <= period.EndTime.TimeOfDay)
                    {
                        return true;
                    }
                }

                if (period.StartDay < period.EndDay && period.StartDay < eventDateTime.DayOfWeek
                    && period.EndDay > eventDateTime.DayOfWeek)
                {
                    return true;
                }

                // A range that wraps past Saturday, such as Friday (5) to Tuesday (2), accepts
                // Saturday (6, above both days) and Monday (1, below both days) but rejects
                // Wednesday (3).
                if (period.StartDay > period.EndDay)
                {
                    if ((period.StartDay > eventDateTime.DayOfWeek && period.EndDay > eventDateTime.DayOfWeek)
                        || (period.StartDay < eventDateTime.DayOfWeek && period.EndDay < eventDateTime.DayOfWeek))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static DateTime ConvertTimeToAgentTime(AgentPoco agent, DateTime dateTime)
        {
            // With no zone id, or one that cannot be found or is invalid, the result is the
            // server's local time rather than the agent's.
            if (agent.CurrentTimeZone != null)
            {
                // A DateTime whose Kind is Unspecified is treated as local by ToUniversalTime
                // before the zone conversion.
                var univDateTime = dateTime.ToUniversalTime();
                try
                {
                    var time = TimeZoneInfo.FindSystemTimeZoneById(agent.CurrentTimeZone);
                    univDateTime = TimeZoneInfo.ConvertTime(univDateTime, TimeZoneInfo.Utc, time);
                }
                catch (InvalidTimeZoneException)
                {
                    return dateTime.ToLocalTime();
                }
                catch (TimeZoneNotFoundException)
                {
                    return dateTime.ToLocalTime();
                }

                return univDateTime;
            }

            return dateTime.ToLocalTime();
        }
    }
}
