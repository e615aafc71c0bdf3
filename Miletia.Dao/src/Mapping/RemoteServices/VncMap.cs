/*
 * Maps the VNC subtype tagged RemoteServiceType.VNC; InstallTry and ServiceEmbedded are the
 * columns that VncDetailsMap and RemoteServiceUpdateStatusMap read back from the same table.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.RemoteServices;

namespace Miletia.Dao.Mapping.RemoteServices
{
    internal sealed class VncMap : SubclassMap<VncPoco>
    {
        public VncMap()
        {
            DiscriminatorValue(RemoteServiceType.VNC);

            Map(x => x.Port);
            Map(x => x.ServiceInstalled);
            Map(x => x.Version);
            Map(x => x.ServiceEmbedded);
            Map(x => x.InstallTry);
        }
    }
}
