using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Private DNS settings.
    /// </summary>
    [System.Serializable]
    public class PrivateDnsSettings
    {
        /// <summary>
        /// The mode that indicates how the device Private DNS settings will be managed.
        /// </summary>
        [JsonProperty(PropertyName = "privateDnsMode")]
        public PrivateDnsMode PrivateDnsMode { get; set; }

        /// <summary>
        /// The hostname of the Private DNS provider.
        /// </summary>
        [JsonProperty(PropertyName = "privateDnsHost")]
        public string PrivateDnsHost { get; set; }
    }
}
