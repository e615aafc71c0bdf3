/*
 * Base single-table mapping for remote services in wp_remote_services. The non-null Type column
 * holds each subclass map's RemoteServiceType value, and the shared feature and running flags live
 * here.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.RemoteServices;

namespace Miletia.Dao.Mapping.RemoteServices
{
    internal sealed class RemoteServiceMap : ClassMap<RemoteServicePoco>
    {
        internal const string suffixe = "remote_services";

        public RemoteServiceMap()
        {
            Table("wp_remote_services");

            Id(x => x.Id);
            DiscriminateSubClassesOnColumn("Type").Not.Nullable();

            Map(x => x.FeatureInstalled);
            Map(x => x.FeatureAvailable);
            Map(x => x.ServiceRunning);
        }
    }
}
