using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Configuration for screen brightness settings.
    /// </summary>
    [System.Serializable]
    public class ScreenBrightnessSettings
    {
        /// <summary>
        /// Screen brightness mode.
        /// </summary>
        [JsonProperty(PropertyName = "screenBrightnessMode")]
        public ScreenBrightnessMode ScreenBrightnessMode { get; set; }

        /// <summary>
        /// Screen brightness value.
        /// </summary>
        [JsonProperty(PropertyName = "screenBrightness")]
        public int ScreenBrightness { get; set; }
    }
}
