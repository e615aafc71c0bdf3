/*
 * Maps AndroidPolicyPoco to wp_android_policies, storing the full Policy from the API as JSON. A
 * policy belongs to one enterprise and owns its enrollment tokens. The token collection is inverse
 * on AndroidEnrollmentTokenMap.PolicyId and cascades with orphan deletion, so deleting a policy
 * also deletes its tokens.
 */
using FluentNHibernate.Mapping;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.AndroidDevicesManagement.gapi.models.policies;
using Miletia.Dao.Utils;

namespace Miletia.AndroidDevicesManagement.Dao.Mappings
{
    public class AndroidPolicyMap : ClassMap<AndroidPolicyPoco>
    {
        public const string TABLE_NAME = "wp_android_policies";
        private const string SUFFIX = "android_policies";

        internal const string EnterpriseId = "Enterprise_Id";

        public AndroidPolicyMap()
        {
            Table(TABLE_NAME);

            Id(x => x.Id);
            Map(x => x.Name).Column("PolicyName").Not.Nullable().Unique().Length(512);

            Map(x => x.CreationDate).Column("CreationDate").AsUtcDateTime();
            Map(x => x.LastUpdateDate).Column("LastUpdateDate").AsUtcDateTime();

            // A required flag whose column default is 0.
            Map(x => x.CanBeDeleted).Column("CanBeDeleted").Not.Nullable().Default("0");
            Map(x => x.RawPolicy).Column("RawPolicy").Not.Nullable().AsJson<Policy>();

            Map(x => x.DisplayName).Column("DisplayName");
            // AndroidManagementType is a flags enum, so one policy can hold several modes; for
            // example, WorkProfile is 1 | 2 = 3.
            Map(x => x.ManagementType).Column("ManagementType").AsEnum<AndroidManagementType>();
            Map(x => x.Description).Column("Description");

            // Android enterprise
            References(x => x.AndroidEnterprise).Column(EnterpriseId).Not.Nullable().Cascade.None().LazyLoad();

            // Enrollment tokens
            HasMany(x => x.EnrollmentTokens).KeyColumn(AndroidEnrollmentTokenMap.PolicyId).Inverse().Cascade.AllDeleteOrphan().LazyLoad();
        }
    }
}
