using System;
using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.Web.Manager.Models.Library
{
    /// <summary>
    /// Fields shared by the scheduled (CRON) and interval task editors.
    /// </summary>
    public abstract class TaskInfoBase
    {
        public Guid TaskId { get; set; }
        public string TaskName { get; set; }
        public int? TemplateId { get; set; }
        public bool Enabled { get; set; }
        public int[] Scope { get; set; }
        public int Validity { get; set; }
        public TimeUnit ValidityUnit { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime StopDate { get; set; }
        public string Timezone { get; set; }
    }
}
