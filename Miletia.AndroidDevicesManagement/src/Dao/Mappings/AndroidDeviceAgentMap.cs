/*
 * Maps the link between one Android device and one agent to the wp_android_deviceagents table,
 * identified only by the pair of foreign keys.
 */
using FluentNHibernate.Mapping;
using Miletia.AndroidDevicesManagement.Dao.Pocos;

namespace Miletia.AndroidDevicesManagement.Dao.Mappings
{
    public class AndroidDeviceAgentMap : ClassMap<AndroidDeviceAgentPoco>
    {
        public const string TABLE_NAME = "wp_android_deviceagents";
        private const string SUFFIX = "android_deviceagents";

        public AndroidDeviceAgentMap()
        {
            Table(TABLE_NAME);

            // There is no surrogate Id column: each row is keyed by both references, and the
            // poco's Equals and GetHashCode use the same pair.
            CompositeId()
                .KeyReference(x => x.AndroidDevice, "Device_Id")
                .KeyReference(x => x.Agent, "Agent_Id");
        }
    }
}
