using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Roaming settings.
    /// </summary>
    [System.Serializable]
    public class WifiRoamingPolicy
    {
        /// <summary>
        /// The list of networks and their corresponding <see cref="WifiRoamingMode"/>.
        /// </summary>
        [JsonProperty(PropertyName = "wifiRoamingSettings")]
        public WifiRoamingSetting[] WifiRoamingSettings { get; set; }
    }
}
