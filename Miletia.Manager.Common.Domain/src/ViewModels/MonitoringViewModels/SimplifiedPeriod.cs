/*
 * Weekly time window given as a start day and time and an end day and time.
 */
using System;

namespace Miletia.Manager.Common.Domain.ViewModels.MonitoringViewModels
{
    public class SimplifiedPeriod
    {
        public virtual DayOfWeek StartDay { get; set; }
        public virtual DateTime StartTime { get; set; }
        public virtual DayOfWeek EndDay { get; set; }
        public virtual DateTime EndTime { get; set; }
    }
}
