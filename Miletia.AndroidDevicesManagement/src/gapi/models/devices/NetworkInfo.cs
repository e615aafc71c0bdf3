using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Network identifiers of the device. NetworkOperatorName is marked obsolete, so per-SIM
    /// carrier data should come from TelephonyInfos, which is only filled on fully managed devices
    /// from API level 23.
    /// </summary>
    [Serializable]
    public class NetworkInfo
    {
        /// <summary>
        /// Output only. IMEI number of the GSM device. For example, A1000031212.
        /// </summary>
        [JsonProperty(PropertyName = "imei")]
        public string Imei { get; set; }

        /// <summary>
        /// Output only. MEID number of the CDMA device. For example, A00000292788E1.
        /// </summary>
        [JsonProperty(PropertyName = "meid")]
        public string Meid { get; set; }

        /// <summary>
        /// Output only. WiFi MAC address of the device. For example, 7c:11:11:11:11:11.
        /// </summary>
        [JsonProperty(PropertyName = "wifiMacAddress")]
        public string WifiMacAddress { get; set; }

        /// <summary>
        /// Output only. Alphabetic name of current registered operator. For example, Vodafone.
        /// </summary>
        [JsonProperty(PropertyName = "networkOperatorName")]
        [Obsolete]
        public string NetworkOperatorName { get; set; }

        /// <summary>
        /// Output only. Provides telephony information associated with each SIM card on the
        /// device. Only supported on fully managed devices starting from Android API level
        /// 23.
        /// </summary>
        [JsonProperty(PropertyName = "telephonyInfos")]
        public TelephonyInfo[] TelephonyInfos { get; set; }
    }
}
