using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// Settings controlling the behaviour of wireless communication components.
    [Serializable]
    public class DeviceRadioState
    {
        /// Controls whether use of Wi-Fi is allowed. State of Wi-Fi can be further
        /// restricted by wifiConfigDisabled.
        [JsonProperty(PropertyName = "wifiState")]
        public WifiState WifiState { get; set; }

        /// Controls whether use of airplane mode is allowed. User might still be able to
        /// toggle airplane mode.
        [JsonProperty(PropertyName = "airplaneModeState")]
        public AirplaneModeState AirplaneModeState { get; set; }

        /// Optional. Controls whether the device can use Ultra-wideband. Defaults to
        /// ALLOWED.
        [JsonProperty(PropertyName = "ultraWidebandState")]
        public UltraWidebandState UltraWidebandState { get; set; }

        /// Optional. Controls whether the device can use 2G. Defaults to ALLOWED.
        [JsonProperty(PropertyName = "cellularTwoGState")]
        public CellularTwoGState CellularTwoGState { get; set; }

        /// Optional. Minimum security level required for a Wi-Fi connection to be allowed.
        /// Defaults to NONE.
        [JsonProperty(PropertyName = "minimumWifiSecurityLevel")]
        public MinimumWifiSecurityLevel MinimumWifiSecurityLevel { get; set; }

        /// Optional. Controls whether the device can use eSIMs. Defaults to EUICC_ALLOWED.
        [JsonProperty(PropertyName = "userInitiatedAddEsimSettings")]
        public UserInitiatedAddEsimSettings UserInitiatedAddEsimSettings { get; set; }

        /// Optional. Policy configuration to manage Wi-Fi SSIDs on the device.
        [JsonProperty(PropertyName = "wifiSsidPolicy")]
        public WifiSsidPolicy WifiSsidPolicy { get; set; }
    }
}
