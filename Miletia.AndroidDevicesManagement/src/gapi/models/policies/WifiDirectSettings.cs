/*
 * Allows or disallows Wi-Fi Direct. StringEnumConverter maps the values to ALLOW_WIFI_DIRECT or
 * DISALLOW_WIFI_DIRECT, with Unspecified as zero.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WifiDirectSettings
    {
        [EnumMember(Value = "WIFI_DIRECT_SETTINGS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ALLOW_WIFI_DIRECT")]
        AllowWifiDirect,
        [EnumMember(Value = "DISALLOW_WIFI_DIRECT")]
        DisallowWifiDirect
    }
}
