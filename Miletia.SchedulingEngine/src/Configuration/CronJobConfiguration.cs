using System;

namespace Miletia.SchedulingEngine.Configuration
{
    /// <summary>
    /// What a cron job needs to build its Quartz trigger.
    /// </summary>
    internal class CronJobConfiguration
    {
        public string CronExpression { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public TimeZoneInfo Timezone { get; set; }
    }
}
