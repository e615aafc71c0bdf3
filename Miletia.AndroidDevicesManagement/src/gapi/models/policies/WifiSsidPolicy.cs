using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Enable WiFi SSID Restrictions.
    /// </summary>
    [System.Serializable]
    public class WifiSsidPolicy
    {
        /// <summary>
        /// Settings to control what wifi networks are allowed.
        /// </summary>
        [JsonProperty(PropertyName = "wifiSsidPolicyType")]
        public WifiSsidPolicyType WifiSsidPolicyType { get; set; }

        /// <summary>
        /// List of Wifi ssids that can or can not be used.
        /// </summary>
        [JsonProperty(PropertyName = "wifiSsids")]
        public WifiSsid[] WifiSsids { get; set; }
    }
}
