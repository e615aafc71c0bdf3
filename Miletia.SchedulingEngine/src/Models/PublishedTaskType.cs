namespace Miletia.SchedulingEngine.Models
{
    /// <summary>
    /// How a published task runs: once, on a cron expression (supervision) or on an interval.
    /// </summary>
    public enum PublishedTaskType
    {
        OneShot = 0,
        Scheduled = 1,
        Supervision = Scheduled,
        Recurring = 2,
        Recurrent = Recurring
    }
}
