using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Extra detail for a specific non-compliance reason. Usually only the one context matching the
    /// reason is set and the other stays null.
    /// </summary>
    [Serializable]
    public class SpecificNonComplianceContext
    {
        /// <summary>
        /// Details of an ONC WiFi network
        /// </summary>
        [JsonProperty(PropertyName = "oncWifiContext")]
        public OncWifiContext OncWifiContext { get; set; }

        /// <summary>
        /// Details of password policy that are non-compliant.
        /// </summary>
        [JsonProperty(PropertyName = "passwordPoliciesContext")]
        public PasswordPoliciesContext PasswordPoliciesContext { get; set; }
    }
}
