/*
 * Marks the power button as available or blocked, serialized through StringEnumConverter as
 * POWER_BUTTON_AVAILABLE or POWER_BUTTON_BLOCKED, with Unspecified as zero.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PowerButtonActions
    {
        [EnumMember(Value = "POWER_BUTTON_ACTIONS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "POWER_BUTTON_AVAILABLE")]
        Available,
        [EnumMember(Value = "POWER_BUTTON_BLOCKED")]
        Blocked
    }
}
