namespace Miletia.Common.Monitoring.MonitorEvents
{
    /// <summary>
    /// Event source raised by what it watches.
    /// </summary>
    public interface IWatchEvent
    {
    }
}
