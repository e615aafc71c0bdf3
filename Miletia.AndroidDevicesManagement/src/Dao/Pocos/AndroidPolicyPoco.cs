/*
 * Stores a policy for an enterprise: its display name, management type, deletability, full Policy
 * object and the enrollment tokens that use it.
 */
using System.Collections.Generic;
using Miletia.AndroidDevicesManagement.gapi.models.policies;
using Miletia.AndroidDevicesManagement.Dao.Pocos;

namespace Miletia.AndroidDevicesManagement.Dao.Pocos
{
    [System.Serializable]
    public class AndroidPolicyPoco : GapiEntity
    {
        public virtual AndroidEnterprisePoco AndroidEnterprise { get; set; }

        public virtual string DisplayName { get; set; }

        public virtual AndroidManagementType ManagementType { get; set; }

        public virtual bool CanBeDeleted { get; set; }

        public virtual Policy RawPolicy { get; set; }

        /// <summary>
        /// This reads AndroidEnterprise, so it throws when the enterprise is null. With lazy
        /// loading, it may trigger loading the enterprise.
        /// </summary>
        public virtual bool IsDefaultPolicy => Name == AndroidEnterprise.DefaultPolicyName;

        public virtual IList<AndroidEnrollmentTokenPoco> EnrollmentTokens { get; set; }
    }
}
