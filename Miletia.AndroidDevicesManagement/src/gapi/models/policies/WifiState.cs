/*
 * Sets the Wi-Fi state to enabled, disabled, always enabled or always disabled, declared with the
 * values 1 to 4. StringEnumConverter writes the EnumMember strings and rejects any other string on
 * read.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WifiState
    {
        [EnumMember(Value = "WIFI_STATE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "WIFI_STATE_ENABLED")]
        WifiStateEnabled,
        [EnumMember(Value = "WIFI_STATE_DISABLED")]
        WifiStateDisabled,
        [EnumMember(Value = "WIFI_STATE_ALWAYS_ENABLED")]
        WifiStateAlwaysEnabled,
        [EnumMember(Value = "WIFI_STATE_ALWAYS_DISABLED")]
        WifiStateAlwaysDisabled
    }
}
