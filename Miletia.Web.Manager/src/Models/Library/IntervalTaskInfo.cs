using Miletia.Manager.Common.Domain.Scheduling;

namespace Miletia.Web.Manager.Models.Library
{
    public class IntervalTaskInfo : TaskInfoBase
    {
        public int Interval { get; set; }
        public TimeUnit IntervalUnit { get; set; }
    }
}
