using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Identifies the non-compliant WiFi network by its GUID only.
    /// </summary>
    [Serializable]
    public class OncWifiContext
    {
        /// <summary>
        /// The GUID of the WiFi network that is out of compliance.
        /// </summary>
        [JsonProperty(PropertyName = "wifiGuid")]
        public string WifiGuid { get; set; }
    }
}
