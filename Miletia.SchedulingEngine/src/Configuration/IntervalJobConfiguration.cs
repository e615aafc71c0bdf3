using System;
using Quartz;

namespace Miletia.SchedulingEngine.Configuration
{
    /// <summary>
    /// What an interval job needs to build its Quartz trigger.
    /// </summary>
    internal class IntervalJobConfiguration
    {
        public DateTime StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int Interval { get; set; }

        public IntervalUnit IntervalUnit { get; set; }

        public TimeZoneInfo Timezone { get; set; }
    }
}
