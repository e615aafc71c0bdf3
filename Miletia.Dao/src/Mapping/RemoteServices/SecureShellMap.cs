/*
 * Maps the secure shell subtype tagged RemoteServiceType.SecureShell; Port, ServiceInstalled and
 * Version reuse the same column names that other remote service subtypes map.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.RemoteServices;

namespace Miletia.Dao.Mapping.RemoteServices
{
    internal sealed class SecureShellMap : SubclassMap<SecureShellPoco>
    {
        public SecureShellMap()
        {
            DiscriminatorValue(RemoteServiceType.SecureShell);

            Map(x => x.Port);
            Map(x => x.ServiceInstalled);
            Map(x => x.Version);
        }
    }
}
