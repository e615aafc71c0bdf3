namespace Miletia.Manager.Common.Domain.Monitoring
{
    /// <summary>
    /// High is zero and is the default level.
    /// </summary>
    public enum MonitorRuleAlertLevel
    {
        High,
        Normal,
        Low
    }
}
