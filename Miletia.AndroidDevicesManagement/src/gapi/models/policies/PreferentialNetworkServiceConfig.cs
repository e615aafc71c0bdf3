using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Configuration for a preferential network service.
    /// </summary>
    [System.Serializable]
    public class PreferentialNetworkServiceConfig
    {
        /// <summary>
        /// The preferential network ID that corresponds to the network that will be used.
        /// </summary>
        [JsonProperty(PropertyName = "preferentialNetworkId")]
        public string PreferentialNetworkId { get; set; }

        /// <summary>
        /// Whether to fall back to default connection.
        /// </summary>
        [JsonProperty(PropertyName = "fallbackToDefaultConnection")]
        public FallbackToDefaultConnection FallbackToDefaultConnection { get; set; }
    }
}
