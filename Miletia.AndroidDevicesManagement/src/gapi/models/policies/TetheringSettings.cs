/*
 * Sets tethering to allow all of it, block only Wi-Fi tethering, or block all of it. The values
 * are declared in that order as 1 to 3, and StringEnumConverter writes the EnumMember strings.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TetheringSettings
    {
        [EnumMember(Value = "TETHERING_SETTINGS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ALLOW_ALL_TETHERING")]
        AllowAllTethering,
        [EnumMember(Value = "DISALLOW_WIFI_TETHERING")]
        DisallowWifiTethering,
        [EnumMember(Value = "DISALLOW_ALL_TETHERING")]
        DisallowAllTethering
    }
}
