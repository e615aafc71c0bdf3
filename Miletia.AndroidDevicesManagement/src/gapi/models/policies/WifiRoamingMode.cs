/*
 * Sets Wi-Fi roaming to disabled, default or aggressive. The Default member is the
 * WIFI_ROAMING_DEFAULT setting with value 2; the zero default is Unspecified.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WifiRoamingMode
    {
        [EnumMember(Value = "WIFI_ROAMING_MODE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "WIFI_ROAMING_DISABLED")]
        Disabled,
        [EnumMember(Value = "WIFI_ROAMING_DEFAULT")]
        Default,
        [EnumMember(Value = "WIFI_ROAMING_AGGRESSIVE")]
        Aggressive
    }
}
