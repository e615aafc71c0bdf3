/*
 * Read-only view of wp_remote_services rows; ReadOnly() stops NHibernate from writing changes
 * back, and the agent is a lazily loaded many-to-one on agent_Id.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.RemoteServices.ReadOnly;

namespace Miletia.Dao.Mapping.RemoteServices.ReadOnly
{
	internal sealed class RemoteServiceUpdateStatusMap : ClassMap<RemoteServiceUpdateStatusPoco>
	{
		public RemoteServiceUpdateStatusMap()
		{
			ReadOnly();

			Table("wp_remote_services");

			Id(x => x.Id);
			Map(x => x.Version);
			Map(x => x.ServiceEmbedded);
			Map(x => x.FeatureInstalled);
			Map(x => x.Type);

			References(x => x.Agent).Column("agent_Id").LazyLoad(); // many to one
		}
	}
}
