using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Overall security state of the device, plus the per-finding details behind it.
    /// </summary>
    [Serializable]
    public class SecurityPosture
    {
        /// <summary>
        /// Output only. The state the device is in.
        /// </summary>
        [JsonProperty(PropertyName = "devicePosture")]
        public DevicePosture DevicePosture { get; set; }

        /// <summary>
        /// Output only. Devices posture evaluation regarding described Posture Detail values
        /// PostureDetail.security_risk PostureDetail.advice
        /// </summary>
        [JsonProperty(PropertyName = "postureDetails")]
        public PostureDetail[] PostureDetails { get; set; }
    }
}
