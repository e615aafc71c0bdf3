/*
 * Extension methods on a nullable DateTime that first classify how far ahead a target date lies
 * (GetAlertSchedule), then turn a chosen schedule back into the moment an alert should fire
 * (GetAlertDate). Both convert the target to UTC first, and both return a "no alert" result for a
 * null target.
 */
using System;

namespace Miletia.Manager.Common.Domain.Common
{
    public static class AlertScheduleExtensions
    {
        public static AlertSchedule GetAlertSchedule(this DateTime? targetDate)
        {
            if (!targetDate.HasValue) return AlertSchedule.None;

            var targetDateUtc = targetDate.Value.ToUniversalTime();
            // UtcNow is read once, so every threshold below is measured from the same instant.
            var nowUtc = DateTime.UtcNow;

            // A target date in the past, or exactly now, gets no schedule.
            if (targetDateUtc <= nowUtc)
                return AlertSchedule.None;

            // The checks run in order, so the smallest window that holds the target wins. A target
            // 5 days ahead fails the 1-day and 2-day tests and gets OneWeek. Each bound is
            // inclusive, so exactly 24 hours ahead gives OneDay.
            if (targetDateUtc <= nowUtc.AddDays(1))
                return AlertSchedule.OneDay;

            if (targetDateUtc <= nowUtc.AddDays(2))
                return AlertSchedule.TwoDays;

            if (targetDateUtc <= nowUtc.AddDays(7))
                return AlertSchedule.OneWeek;

            if (targetDateUtc <= nowUtc.AddDays(14))
                return AlertSchedule.TwoWeeks;

            if (targetDateUtc <= nowUtc.AddMonths(1))
                return AlertSchedule.OneMonth;

            if (targetDateUtc <= nowUtc.AddMonths(3))
                return AlertSchedule.ThreeMonths;

            // A target more than three calendar months ahead gets None.
            return AlertSchedule.None;
        }

        public static DateTime? GetAlertDate(this DateTime? targetDate, AlertSchedule alertSchedule)
        {
            if (!targetDate.HasValue) return null;

            if (alertSchedule == AlertSchedule.None) return null;

            var targetDateUtc = targetDate.Value.ToUniversalTime();

            switch (alertSchedule)
            {
                case AlertSchedule.OneDay:
                    return targetDateUtc.AddDays(-1);
                case AlertSchedule.TwoDays:
                    return targetDateUtc.AddDays(-2);
                case AlertSchedule.OneWeek:
                    return targetDateUtc.AddDays(-7);
                case AlertSchedule.TwoWeeks:
                    return targetDateUtc.AddDays(-14);
                case AlertSchedule.OneMonth:
                    return targetDateUtc.AddMonths(-1);
                // Besides ThreeMonths, this also catches any enum value not listed above. The
                // result is in UTC. A OneWeek schedule on a target 5 days ahead gives an alert
                // date 2 days before now.
                default:
                    return targetDateUtc.AddMonths(-3);
            }
        }
    }
}
