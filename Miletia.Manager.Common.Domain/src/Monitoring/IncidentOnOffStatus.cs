/*
 * Incident states Closed 1 and Open 2; Opened aliases Open, and none is 0.
 */
namespace Miletia.Manager.Common.Domain.Monitoring
{
    public enum IncidentOnOffStatus
    {
        Closed = 1,
        Open = 2,
        Opened = Open
    }
}
