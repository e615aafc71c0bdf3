/*
 * Says whether an SSID policy acts as a denylist or an allowlist. StringEnumConverter serializes
 * the values as the EnumMember strings, with Unspecified as zero.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WifiSsidPolicyType
    {
        [EnumMember(Value = "WIFI_SSID_POLICY_TYPE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "WIFI_SSID_DENYLIST")]
        WifiSsidDenylist,
        [EnumMember(Value = "WIFI_SSID_ALLOWLIST")]
        WifiSsidAllowlist
    }
}
