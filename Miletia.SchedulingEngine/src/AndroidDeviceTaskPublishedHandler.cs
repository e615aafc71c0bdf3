using Miletia.Manager.Common.Domain.Config;

namespace Miletia.SchedulingEngine
{
    public delegate void AndroidDeviceTaskPublishedHandler(AgentPoco agent);
}
