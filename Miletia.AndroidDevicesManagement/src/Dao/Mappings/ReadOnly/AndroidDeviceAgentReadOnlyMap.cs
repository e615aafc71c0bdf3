/*
 * Read-only mapping of wp_android_deviceagents: NHibernate loads these rows but does not write
 * them. Each row is keyed by the pair of device and agent references.
 */
using FluentNHibernate.Mapping;
using Miletia.AndroidDevicesManagement.Dao.Pocos.ReadOnly;

namespace Miletia.AndroidDevicesManagement.Dao.Mappings.ReadOnly
{
    public class AndroidDeviceAgentReadOnlyMap : ClassMap<AndroidDeviceAgentReadOnlyPoco>
    {
        public AndroidDeviceAgentReadOnlyMap()
        {
            ReadOnly();
            Table("wp_android_deviceagents");
            
            CompositeId()
                .KeyReference(x => x.AndroidDevice, "Device_Id")
                .KeyReference(x => x.Agent, "Agent_Id");
        }
    }
}
