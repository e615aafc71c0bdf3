using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Setting object for a particular network.
    /// </summary>
    [System.Serializable]
    public class WifiRoamingSetting
    {
        /// <summary>
        /// The network's SSID
        /// </summary>
        [JsonProperty(PropertyName = "wifiSsid")]
        public string WifiSsid { get; set; }

        /// <summary>
        /// The roaming mode of the network.
        /// </summary>
        [JsonProperty(PropertyName = "wifiRoamingMode")]
        public WifiRoamingMode WifiRoamingMode { get; set; }
    }
}
