/*
 * Maps AndroidEnrollmentTokenPoco to the wp_android_enrollment_tokens table with FluentNHibernate,
 * storing the token name, dates, options and the whole API token as JSON. Each row must point at
 * one policy and one enterprise. Those references are lazy-loaded and do not cascade, so the
 * policy and enterprise must already be persisted. The two key column names are constants that
 * AndroidEnterpriseMap and AndroidPolicyMap reuse for their token collections, so both sides of
 * each relation use the same column.
 */
using FluentNHibernate.Mapping;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.AndroidDevicesManagement.gapi.models.enrollment_tokens;
using Miletia.Dao.Utils;

namespace Miletia.AndroidDevicesManagement.Dao.Mappings
{
    public class AndroidEnrollmentTokenMap : ClassMap<AndroidEnrollmentTokenPoco>
    {
        public const string TABLE_NAME = "wp_android_enrollment_tokens";
        private const string SUFFIX = "android_enrollment_tokens";

        /// <summary>
        /// Shared with AndroidEnterpriseMap's EnrollmentTokens collection, so renaming it moves the
        /// foreign key for both sides.
        /// </summary>
        internal const string EnterpriseId = "Enterprise_Id";
        internal const string PolicyId = "Policy_Id";

        public AndroidEnrollmentTokenMap()
        {
            Table(TABLE_NAME);

            Id(x => x.Id);

            Map(x => x.Name).Column("EnrollmentTokenName").Not.Nullable().Unique().Length(512);
            Map(x => x.CreationDate).Column("CreationDate").AsUtcDateTime();
            Map(x => x.LastUpdateDate).Column("LastUpdateDate").AsUtcDateTime();
            Map(x => x.ExpirationDate).Column("ExpirationDate").AsUtcDateTime();
            // The whole EnrollmentToken object is kept as JSON in one non-null column.
            Map(x => x.RawEnrollmentToken).Column("RawEnrollmentToken").Not.Nullable().AsJson<EnrollmentToken>();
            Map(x => x.Description).Column("Description");
            Map(x => x.AllowPersonalUsage).Column("AllowPersonalUsage");
            Map(x => x.OneTimeOnly).Column("OneTimeOnly");

            // Policy
            References(x => x.AndroidPolicy).Column(PolicyId).Not.Nullable().Cascade.None().LazyLoad();
            // Android enterprise
            References(x => x.AndroidEnterprise).Column(EnterpriseId).Not.Nullable().Cascade.None().LazyLoad();
        }
    }
}
