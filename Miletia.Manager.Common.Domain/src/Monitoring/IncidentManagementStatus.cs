namespace Miletia.Manager.Common.Domain.Monitoring
{
    /// <summary>
    /// Unknown is zero, separate from Closed and Open.
    /// </summary>
    public enum IncidentManagementStatus
    {
        Unknown = 0,
        Closed = 1,
        Open = 2,
        // A new incident (Miletia.Manager TaskMonitoringEngine) is an open one.
        New = Open,
        // The web manager's dashboard (Miletia.Web.Manager) names it Opened.
        Opened = Open
    }
}
