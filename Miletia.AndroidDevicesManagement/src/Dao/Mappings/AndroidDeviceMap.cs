/*
 * Maps AndroidDevicePoco to the wp_android_devices table. Shared GapiEntity fields and the device
 * flags become plain columns, and the full Device object is stored as JSON. The device's policy
 * and enterprise are required, lazily loaded references.
 */
using FluentNHibernate.Mapping;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.AndroidDevicesManagement.gapi.models.devices;
using Miletia.Dao.Utils;

namespace Miletia.AndroidDevicesManagement.Dao.Mappings
{
    public class AndroidDeviceMap : ClassMap<AndroidDevicePoco>
    {
        public const string TABLE_NAME = "wp_android_devices";
        private const string SUFFIX = "android_devices";
        /// <summary>
        /// These foreign key column names are used by the References calls below; internal lets
        /// other code in this assembly use the same names.
        /// </summary>
        internal const string EnterpriseId = "Enterprise_Id";
        internal const string PolicyId = "Policy_Id";

        public AndroidDeviceMap()
        {
            Table(TABLE_NAME);

            Id(x => x.Id);

            // The device name must be present and unique across the table, and is limited to 512
            // characters.
            Map(x => x.Name).Column("DeviceName").Not.Nullable().Unique().Length(512);
            Map(x => x.CreationDate).Column("CreationDate").AsUtcDateTime();
            Map(x => x.LastUpdateDate).Column("LastUpdateDate").AsUtcDateTime();
            // The whole Device object is serialized into one column through the AsJson helper and
            // may not be null.
            Map(x => x.RawDevice).Column("RawDevice").Not.Nullable().AsJson<Device>();
            Map(x => x.Description).Column("Description");


            // The management type is stored through the AsEnum helper.
            Map(x => x.AndroidManagementType).Column("AndroidManagementType").AsEnum<AndroidManagementType>();
            Map(x => x.EnrollmentDate).Column("EnrollmentDate").AsUtcDateTime();
            Map(x => x.RebootAvailable).Column("RebootAvailable").AsBoolean(false);
            Map(x => x.RelinquishOwnershipAvailable).Column("RelinquishOwnershipAvailable").AsBoolean(false);
            Map(x => x.LostModeAvailable).Column("LostModeAvailable").AsBoolean(false);
            Map(x => x.LostModeEnabled).Column("LostModeEnabled").AsBoolean(false);
            Map(x => x.PolicyCompliant).Column("PolicyCompliant").AsBoolean(false);

            // Cascade.None means saving or deleting a device never saves or deletes its policy or
            // enterprise, so they must already be persisted. LazyLoad defers loading each one
            // until it is accessed.
            References(x => x.AndroidPolicy).Column(PolicyId).Not.Nullable().Cascade.None().LazyLoad();
            References(x => x.AndroidEnterprise).Column(EnterpriseId).Not.Nullable().Cascade.None().LazyLoad();
        }
    }
}
