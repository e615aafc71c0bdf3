/*
 * An event with a settable check frequency that can also be checked on demand through ForceCheck.
 */
namespace Miletia.Common.Monitoring.MonitorEvents
{
    public interface IPoolEvent
    {
        int CheckFrequency { get; set; }
        void ForceCheck();
    }
}
