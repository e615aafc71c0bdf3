/*
 * Extends AgentEnrolledBaseMap for AgentEnrolledNetworkViewPoco by adding the IpAddress and
 * MacAddress columns.
 */
namespace Miletia.Dao.Mapping.Config.ReadOnly
{
    using Miletia.Manager.Common.Domain.Config;
    using FluentNHibernate.Mapping;
    using Miletia.Manager.Common.Domain.Config.ReadOnly;

    internal sealed class AgentEnrolledNetworkViewMap : AgentEnrolledBaseMap<AgentEnrolledNetworkViewPoco>
    {
        public AgentEnrolledNetworkViewMap()
        {
            Map(x => x.IpAddress);
            Map(x => x.MacAddress);
            // NHibernate adds this Where clause to every load of the entity, so only rows with a
            // full licence, Removed = 0 and enrolled state come back.
            Where($"Licence = {(int)LicenseType.Full} AND Removed = 0 AND EnrollementState = {(int)EnrollementState.Enrolled}");

        }
    }
}
