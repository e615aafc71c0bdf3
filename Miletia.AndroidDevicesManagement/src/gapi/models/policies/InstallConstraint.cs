using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Conditions the device must meet before an app install may proceed. Each constraint is
    /// optional.
    /// </summary>
    [Serializable]
    public class InstallConstraint
    {
        /// Optional. Configuration for constraints concerning wifi and roaming
        /// registration states.
        [JsonProperty(PropertyName = "networkTypeConstraint")]
        public NetworkTypeConstraint NetworkTypeConstraint { get; set; }

        /// Optional. Configuration for constraints concerning the device charging state.
        [JsonProperty(PropertyName = "chargingConstraint")]
        public ChargingConstraint ChargingConstraint { get; set; }

        /// Optional. Configuration for constraints concerning whether the device is being
        /// actively used or is or has been idle. For Android Pie and above only.
        [JsonProperty(PropertyName = "deviceIdleConstraint")]
        public DeviceIdleConstraint DeviceIdleConstraint { get; set; }

    }
}
