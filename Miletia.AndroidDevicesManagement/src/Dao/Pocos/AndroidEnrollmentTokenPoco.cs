/*
 * Stores an enrollment token: its enterprise and policy, expiry, personal-usage and one-time
 * options, and the full EnrollmentToken object, alongside the GapiEntity fields.
 */
using System;
using Miletia.AndroidDevicesManagement.gapi.models.enrollment_tokens;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    [Serializable]
    public class AndroidEnrollmentTokenPoco : GapiEntity
    {
        public virtual AndroidEnterprisePoco AndroidEnterprise { get; set; }

        public virtual DateTime ExpirationDate { get; set; }

        public virtual bool? AllowPersonalUsage { get; set; }

        public virtual bool OneTimeOnly { get; set; }

        public virtual AndroidPolicyPoco AndroidPolicy { get; set; }

        public virtual EnrollmentToken RawEnrollmentToken { get; set; }
    }
}
