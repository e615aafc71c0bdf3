/*
 * Maps AndroidOperationPoco to wp_android_operations. Each row has a unique operation name, the
 * command type and a required WebGuid. It links to exactly one device through Device_Id,
 * lazy-loaded and without cascading saves to the device.
 */
using FluentNHibernate.Mapping;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.AndroidDevicesManagement.gapi.models.commands;
using Miletia.Dao.Utils;

namespace Miletia.AndroidDevicesManagement.Dao.Mappings
{
    public class AndroidOperationMap : ClassMap<AndroidOperationPoco>
    {
        public const string TABLE_NAME = "wp_android_operations";
        private const string SUFFIX = "android_operations";

        /// <summary>
        /// The device foreign key column, kept as an internal constant like the key names the other
        /// maps share.
        /// </summary>
        internal const string DeviceId = "Device_Id";

        public AndroidOperationMap()
        {
            Table(TABLE_NAME);

            Id(x => x.Id);

            Map(x => x.Name).Column("OperationName").Not.Nullable().Unique().Length(512);

            Map(x => x.CreationDate).Column("CreationDate").AsUtcDateTime();
            Map(x => x.LastUpdateDate).Column("LastUpdateDate").AsUtcDateTime();

            Map(x => x.Description).Column("Description");
            Map(x => x.WebGuid).Column("WebGuid").Not.Nullable();

            // Operation type
            Map(x => x.CommandType).Column("CommandType").AsEnum<CommandType>();

            // Device
            References(x => x.AndroidDevice).Column(DeviceId).Not.Nullable().Cascade.None().LazyLoad();
        }
    }
}
