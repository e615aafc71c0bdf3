/*
 * Maps the TeamViewer subtype tagged RemoteServiceType.TeamViewer; ClientId is its own column,
 * while ServiceInstalled and Version share names with the sibling subtypes.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.RemoteServices;

namespace Miletia.Dao.Mapping.RemoteServices
{
    internal sealed class TeamViewerMap : SubclassMap<TeamViewerPoco>
    {
        public TeamViewerMap()
        {
            DiscriminatorValue(RemoteServiceType.TeamViewer);
            Map(x => x.ClientId);
            Map(x => x.ServiceInstalled);
            Map(x => x.Version);
        }
    }
}
