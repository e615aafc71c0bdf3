namespace Miletia.Manager.Common.Domain.Monitoring
{
    /// <summary>
    /// Unknown is zero, separate from Closed and Open.
    /// </summary>
    public enum IncidentManagementStatus
    {
        Unknown = 0,
        Closed = 1,
        Open = 2
    }
}
