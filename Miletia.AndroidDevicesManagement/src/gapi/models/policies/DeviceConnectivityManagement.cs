/*
 * Groups a device policy's connectivity controls into one object. Newtonsoft.Json reads and writes
 * it as a single nested JSON object, with each property bound to a camelCase key of the same name.
 */
using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// Controls over connectivity.
    [Serializable]
    public class DeviceConnectivityManagement
    {

        /// <summary>
        /// By default Newtonsoft.Json writes properties in declaration order, so this order sets
        /// where each key appears in serialized output.
        /// </summary>
        [JsonProperty(PropertyName = "usbDataAccess")]
        public UsbDataAccess UsbDataAccess { get; set; }

        [JsonProperty(PropertyName = "configureWifi")]
        public ConfigureWifi ConfigureWifi { get; set; }

        [JsonProperty(PropertyName = "wifiDirectSettings")]
        public WifiDirectSettings WifiDirectSettings { get; set; }

        [JsonProperty(PropertyName = "tetheringSettings")]
        public TetheringSettings TetheringSettings { get; set; }

        /// <summary>
        /// Uses the same type and JSON key as the WifiSsidPolicy property in DeviceRadioState, so
        /// one value can fill either object.
        /// </summary>
        [JsonProperty(PropertyName = "wifiSsidPolicy")]
        public WifiSsidPolicy WifiSsidPolicy { get; set; }

        [JsonProperty(PropertyName = "wifiRoamingPolicy")]
        public WifiRoamingPolicy WifiRoamingPolicy { get; set; }

        [JsonProperty(PropertyName = "bluetoothSharing")]
        public BluetoothSharing BluetoothSharing { get; set; }

        [JsonProperty(PropertyName = "preferentialNetworkServiceSettings")]
        public PreferentialNetworkServiceSettings PreferentialNetworkServiceSettings { get; set; }

        [JsonProperty(PropertyName = "apnPolicy")]
        public ApnPolicy ApnPolicy { get; set; }

        [JsonProperty(PropertyName = "privateDnsSettings")]
        public PrivateDnsSettings PrivateDnsSettings { get; set; }
    }
}
