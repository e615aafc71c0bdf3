using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Settings for Preferential Network Service.
    /// </summary>
    [System.Serializable]
    public class PreferentialNetworkServiceSettings
    {
        /// <summary>
        /// Configuration for Preferential Network Service.
        /// </summary>
        [JsonProperty(PropertyName = "preferentialNetworkServiceConfigs")]
        public PreferentialNetworkServiceConfig[] PreferentialNetworkServiceConfigs { get; set; }
    }
}
