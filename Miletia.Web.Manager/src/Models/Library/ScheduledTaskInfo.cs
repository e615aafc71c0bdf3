namespace Miletia.Web.Manager.Models.Library
{
    public class ScheduledTaskInfo : TaskInfoBase
    {
        public string CronExpression { get; set; }
    }
}
