namespace Miletia.Manager.Common.Domain.Scheduling.ReadOnly
{
    /// <summary>
    /// None is zero, so an unset schedule reads as None.
    /// </summary>
    public enum ScheduleType
    {
        None = 0,
        Cron = 1,
        Interval = 2,
        // The web manager (Miletia.Web.Manager): a task published at once has no schedule.
        Immediat = None
    }
}
