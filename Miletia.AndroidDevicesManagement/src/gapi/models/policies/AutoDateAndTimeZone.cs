/*
 * Maps the automatic date and time zone setting to JSON strings, where UserChoice becomes
 * AUTO_DATE_AND_TIME_ZONE_USER_CHOICE.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AutoDateAndTimeZone
    {
        [EnumMember(Value = "AUTO_DATE_AND_TIME_ZONE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "AUTO_DATE_AND_TIME_ZONE_USER_CHOICE")]
        UserChoice,
        [EnumMember(Value = "AUTO_DATE_AND_TIME_ZONE_ENFORCED")]
        Enforced,
    }
}
