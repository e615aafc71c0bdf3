using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Configuration for screen timeout settings.
    /// </summary>
    [System.Serializable]
    public class ScreenTimeoutSettings
    {
        /// <summary>
        /// Screen timeout mode.
        /// </summary>
        [JsonProperty(PropertyName = "screenTimeoutMode")]
        public ScreenTimeoutMode ScreenTimeoutMode { get; set; }

        /// <summary>
        /// Sets the duration for screen timeout.
        /// </summary>
        [JsonProperty(PropertyName = "screenTimeout")]
        public string ScreenTimeout { get; set; }
    }
}
