namespace Miletia.Manager.Common.Domain.Monitoring
{
    /// <summary>
    /// High is zero and is the default level.
    /// </summary>
    public enum MonitorRuleAlertLevel
    {
        High,
        Normal,
        Low,
        Highest = High,
        Lowest = Low,
        // Names the web manager's default rules and database cleaner use
        ALERT = High,
        NORMAL = Normal,
        HighLevel = High,
        MediumLevel = Normal,
        LowLevel = Low
    }
}
