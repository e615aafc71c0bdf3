/*
 * Maps the ProViewer remote service subtype, tagged RemoteServiceType.ProViewer; columns with the
 * same names are read back by ProViewerDetailsMap from wp_remote_services.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.RemoteServices;

namespace Miletia.Dao.Mapping.RemoteServices
{
    internal sealed class ProViewerMap : SubclassMap<ProViewerPoco>
    {
        public ProViewerMap()
        {
            DiscriminatorValue(RemoteServiceType.ProViewer);
            Map(x => x.ServiceInstalled);
            Map(x => x.Version);
            Map(x => x.InstallTries);
        }
    }
}
