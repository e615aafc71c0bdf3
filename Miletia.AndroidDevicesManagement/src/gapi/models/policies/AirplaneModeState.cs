/*
 * Serializes airplane-mode states as their EnumMember strings, so JSON carries
 * AIRPLANE_MODE_DISABLED rather than the member name AirplaneModeDisabled.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AirplaneModeState
    {
        [EnumMember(Value = "AIRPLANE_MODE_STATE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "AIRPLANE_MODE_USER_CHOICE")]
        AirplaneModeUserChoice,
        [EnumMember(Value = "AIRPLANE_MODE_DISABLED")]
        AirplaneModeDisabled,
    }
}
