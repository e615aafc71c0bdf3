/*
 * Agent connection states, which OnOffDashboardPoco.Status maps onto OnOffStatus values.
 */
namespace Miletia.Manager.Common.Domain.Common
{
    public enum AgentConnectionState
    {
        Offline = 0,
        Degraded = 1,
        Online = 2
    }
}
