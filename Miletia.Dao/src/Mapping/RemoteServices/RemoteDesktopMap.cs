/*
 * Maps the remote desktop subtype tagged RemoteServiceType.RemoteDesktop, adding enabled flags and
 * a port; Port shares its column name with the SecureShell and VNC subtypes.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.RemoteServices;

namespace Miletia.Dao.Mapping.RemoteServices
{
    internal sealed class RemoteDesktopMap : SubclassMap<RemoteDesktopPoco>
    {
        public RemoteDesktopMap()
        {
            DiscriminatorValue(RemoteServiceType.RemoteDesktop);

            Map(x => x.Enabled);
            Map(x => x.NLAEnabled);
            Map(x => x.Port);
        }
    }
}
