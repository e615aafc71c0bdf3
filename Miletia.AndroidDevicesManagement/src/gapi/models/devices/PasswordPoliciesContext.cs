using System;
using Newtonsoft.Json;
using Miletia.AndroidDevicesManagement.gapi.models.password;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Holds the scope of a password requirement the device fails to meet.
    /// </summary>
    [Serializable]
    public class PasswordPoliciesContext
    {
        /// <summary>
        /// The scope that the password requirement applies to.
        /// </summary>
        [JsonProperty(PropertyName = "passwordPolicyScope")]
        public PasswordPolicyScope PasswordPolicyScope { get; set; }
    }
}
