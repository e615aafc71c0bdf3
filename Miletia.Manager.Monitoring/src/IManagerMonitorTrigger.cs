/*
 * Defines a contract for a monitoring trigger that can be checked on demand.
 */
namespace Miletia.Manager.Monitoring
{
    public interface IManagerMonitorTrigger
    {
        void ForceCheck();
    }
}
