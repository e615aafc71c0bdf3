/*
 * Combined on/off states that OnOffDashboardPoco.Status derives; Unknown is zero.
 */
namespace Miletia.Manager.Common.Domain.Common
{
    public enum OnOffStatus
    {
        Unknown = 0,
        Offline = 1,
        InIncident = 2,
        Degraded = 3,
        Online = 4
    }
}
