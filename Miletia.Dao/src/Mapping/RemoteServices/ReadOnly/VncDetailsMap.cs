/*
 * Maps wp_remote_services rows into VncDetailsPoco without a type filter, so rows of every Type
 * are loaded. InstallTry matches the column VncMap writes, and last pulse details load lazily
 * through agent_Id.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Config.ReadOnly;
using Miletia.Manager.Common.Domain.RemoteServices.ReadOnly;

namespace Miletia.Dao.Mapping.RemoteServices.ReadOnly
{
    internal sealed class VncDetailsMap : ClassMap<VncDetailsPoco>
    {
        public VncDetailsMap()
        {
            Table("wp_remote_services");

            Id(x => x.Id);
            Map(x => x.Version);
            Map(x => x.ServiceEmbedded);
            Map(x => x.FeatureInstalled);
            Map(x => x.Type);
            Map(x => x.InstallTry);

            References(x => x.LastPulseDetails).Column("agent_Id").LazyLoad(); // many to one
        }
    }
}
