/*
 * Turns app auto-update modes into JSON strings through StringEnumConverter; the short member
 * names Default, Postponed and HighPriority carry the AUTO_UPDATE_ prefix in JSON.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AutoUpdateMode
    {
        [EnumMember(Value = "AUTO_UPDATE_MODE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "AUTO_UPDATE_DEFAULT")]
        Default,
        [EnumMember(Value = "AUTO_UPDATE_POSTPONED")]
        Postponed,
        [EnumMember(Value = "AUTO_UPDATE_HIGH_PRIORITY")]
        HighPriority,
    }
}
