/*
 * Leaves ultra wideband to the user or disables it, serialized through StringEnumConverter. There
 * is no enabled member, so only these three strings are accepted on read.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UltraWidebandState
    {
        [EnumMember(Value = "ULTRA_WIDEBAND_STATE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ULTRA_WIDEBAND_USER_CHOICE")]
        UltraWidebandUserChoice,
        [EnumMember(Value = "ULTRA_WIDEBAND_DISABLED")]
        UltraWidebandDisabled
    }
}
