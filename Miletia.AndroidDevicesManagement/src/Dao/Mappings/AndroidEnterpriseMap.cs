/*
 * Maps AndroidEnterprisePoco to wp_android_enterprises. An enterprise is the parent of policies,
 * enrollment tokens and devices. Each of these collections is inverse, so the foreign key is
 * written only through the child's own reference, and setting that reference matters more than
 * adding to the collection. Each collection also cascades every change with orphan deletion:
 * deleting an enterprise deletes its children, and removing a child from a collection deletes that
 * row. The group reference may be null.
 */
using FluentNHibernate.Mapping;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.AndroidDevicesManagement.Dao.Mappings
{
    public class AndroidEnterpriseMap : ClassMap<AndroidEnterprisePoco>
    {
        public const string TABLE_NAME = "wp_android_enterprises";
        private const string SUFFIX = "android_enterprises";

        public AndroidEnterpriseMap()
        {
            Table(TABLE_NAME);

            Id(x => x.Id);
            Map(x => x.ProjectId).Column("ProjectId").Not.Nullable().Length(255);
            Map(x => x.Name).Column("EnterpriseName").Not.Nullable().Unique().Length(512);
            // Name and Identifier are each unique, so no two enterprises can share either.
            // Identifier uses the custom Guid mapping.
            Map(x => x.Identifier).Column("Identifier").Not.Nullable().Unique().AsCustomGuid();
            Map(x => x.CreationDate).Column("CreationDate").AsUtcDateTime();
            Map(x => x.LastUpdateDate).Column("LastUpdateDate").AsUtcDateTime();

            Map(x => x.DisplayName).Column("DisplayName");
            Map(x => x.Description).Column("Description");
            Map(x => x.PubSubTopic).Column("PubSubTopic");
            // Enabled cannot be null, and the column default is 0 for rows inserted without a
            // value.
            Map(x => x.Enabled).Column("Enabled").Not.Nullable().Default("0");

            Map(x => x.Origin).Column("Origin").AsEnum<EnterpriseOrigin>();
            Map(x => x.Status).Column("Status").AsEnum<EnterpriseStatus>();
            Map(x => x.Type).Column("Type").AsEnum<EnterpriseType>();

            // Group
            References(x => x.Group).Column("GroupId").Nullable().Cascade.None().LazyLoad();

            // Policies
            HasMany(x => x.Policies).KeyColumn(AndroidPolicyMap.EnterpriseId).Inverse().Cascade.AllDeleteOrphan().LazyLoad();

            // Enrollment tokens
            HasMany(x => x.EnrollmentTokens).KeyColumn(AndroidEnrollmentTokenMap.EnterpriseId).Inverse().Cascade.AllDeleteOrphan().LazyLoad();

            // Devices
            HasMany(x => x.Devices).KeyColumn(Mappings.AndroidDeviceMap.EnterpriseId).Inverse().Cascade.AllDeleteOrphan().LazyLoad();
        }
    }
}
