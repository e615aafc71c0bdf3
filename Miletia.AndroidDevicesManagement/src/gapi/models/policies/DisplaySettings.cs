using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// Display settings for the display controlled by the policy's scope.
    [Serializable]
    public class DisplaySettings
    {
        /// Screen brightness settings.
        [JsonProperty(PropertyName = "screenBrightnessSettings")]
        public ScreenBrightnessSettings ScreenBrightnessSettings { get; set; }


        /// Screen timeout settings.
        [JsonProperty(PropertyName = "screenTimeoutSettings")]
        public ScreenTimeoutSettings ScreenTimeoutSettings { get; set; }
    }
}
