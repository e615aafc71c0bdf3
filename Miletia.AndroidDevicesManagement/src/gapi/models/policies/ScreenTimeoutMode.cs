/*
 * Leaves the screen timeout to the user or enforces it. StringEnumConverter serializes the values
 * as SCREEN_TIMEOUT_USER_CHOICE or SCREEN_TIMEOUT_ENFORCED, with Unspecified as zero.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ScreenTimeoutMode
    {
        [EnumMember(Value = "SCREEN_TIMEOUT_MODE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "SCREEN_TIMEOUT_USER_CHOICE")]
        ScreenTimeoutUserChoice,
        [EnumMember(Value = "SCREEN_TIMEOUT_ENFORCED")]
        ScreenTimeoutEnforced
    }
}
