using System;
using Miletia.Manager.Common.Domain.Scheduling;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Web.Manager.Models.Library
{
    /// <summary>
    /// One CRON schedule as the scheduled tasks list shows it; TaskId and NbOfAgents are -1
    /// before the first task.
    /// </summary>
    public class ScheduledTask
    {
        public int TaskId { get; set; }
        public string Identifier { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public string CronExpression { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public TimeZoneInfo Timezone { get; set; }
        public int Timeout { get; set; }
        public TimeUnit TimeoutUnit { get; set; }
        public DateTime? Next { get; set; }
        public DateTime? Previous { get; set; }
        public int NbOfAgents { get; set; }
        public bool HasScope { get; set; }
        public bool Editable { get; set; }
        public TemplatePoco Template { get; set; }
    }
}
