/*
 * Extends AgentEnrolledBaseMap for AgentEnrolledViewPoco by adding only DeviceAgentVersion. This
 * class adds no row filter of its own.
 */
namespace Miletia.Dao.Mapping.Config.ReadOnly
{
    using Miletia.Manager.Common.Domain.Config.ReadOnly;

    internal sealed class AgentEnrolledViewMap : AgentEnrolledBaseMap<AgentEnrolledViewPoco>
    {
        public AgentEnrolledViewMap()
        {
            Map(x => x.DeviceAgentVersion);
        }
    }
}
