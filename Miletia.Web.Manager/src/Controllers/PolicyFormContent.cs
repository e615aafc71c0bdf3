/*
 * Holds the values of a policy form: the enterprise id, display name, description and the policy
 * object itself.
 */
using System;
using Miletia.AndroidDevicesManagement.gapi.models.policies;

namespace Miletia.Web.Manager.Controllers
{
    public class PolicyFormContent
    {
        public Guid EnterpriseId { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public Policy Policy { get; set; }
    }
}
