/*
 * Converts the Wi-Fi configuration choices between JSON strings and enum members, writing the
 * EnumMember value for each.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConfigureWifi
    {
        [EnumMember(Value = "CONFIGURE_WIFI_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ALLOW_CONFIGURING_WIFI")]
        AllowConfiguringWifi,
        /// <summary>
        /// DisallowAddWifiConfig sits between the allow and full-disallow members, so its integer
        /// value is 2.
        /// </summary>
        [EnumMember(Value = "DISALLOW_ADD_WIFI_CONFIG")]
        DisallowAddWifiConfig,
        [EnumMember(Value = "DISALLOW_CONFIGURING_WIFI")]
        DisallowConfiguringWifi,
    }
}
