using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// The WIFI SSID.
    /// </summary>
    [System.Serializable]
    public class WifiSsid
    {
        /// <summary>
        /// The WiFi ssid.
        /// </summary>
        [JsonProperty(PropertyName = "wifiSsid")]
        public string Ssid { get; set; }
    }
}
