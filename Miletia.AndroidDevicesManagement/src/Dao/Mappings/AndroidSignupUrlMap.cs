/*
 * Maps AndroidSignupUrlPoco to wp_android_signupurls. The unique EnterpriseIdentifier allows one
 * signup URL row per enterprise identifier, and the signup URL name must be unique too. The
 * registration Uri is stored as JSON.
 */
using System;
using FluentNHibernate.Mapping;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.Dao.Utils;

namespace Miletia.AndroidDevicesManagement.Dao.Mappings
{
    public class AndroidSignupUrlMap : ClassMap<AndroidSignupUrlPoco>
    {
        public const string TABLE_NAME = "wp_android_signupurls";
        private const string SUFFIX = "android_signupurls";

        public AndroidSignupUrlMap()
        {
            Table(TABLE_NAME);

            Id(x => x.Id);
            Map(x => x.EnterpriseIdentifier).Column("EnterpriseIdentifier").Not.Nullable().Unique().AsCustomGuid();
            Map(x => x.CreationDate).Column("CreationDate").Not.Nullable().AsUtcDateTime();
            Map(x => x.Name).Column("SignupUrlName").Not.Nullable().Unique().Length(512);
            Map(x => x.RegistrationUrl).Column("RegistrationUrl").Not.Nullable().AsJson<Uri>();
        }
    }
}
