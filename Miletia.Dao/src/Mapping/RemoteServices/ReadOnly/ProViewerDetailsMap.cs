/*
 * A second mapping over wp_remote_services rows that reads version, install state, type and retry
 * count. The agent's pulse details are reached lazily through agent_Id.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.RemoteServices.ReadOnly;

namespace Miletia.Dao.Mapping.RemoteServices.ReadOnly
{
	internal sealed class ProViewerDetailsMap : ClassMap<ProViewerDetailsPoco>
	{
		public ProViewerDetailsMap()
		{
			Table("wp_remote_services");

			Id(x => x.Id);
			Map(x => x.Version);
			Map(x => x.FeatureInstalled);
			Map(x => x.Type);
			Map(x => x.InstallTries);

			References(x => x.LastPulseDetails).Column("agent_Id").LazyLoad(); // many to one
		}
	}
}
