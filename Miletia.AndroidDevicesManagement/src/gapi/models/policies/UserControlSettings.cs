/*
 * Allows or disallows user control. StringEnumConverter converts the values to
 * USER_CONTROL_ALLOWED or USER_CONTROL_DISALLOWED, with Unspecified as the zero default.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UserControlSettings
    {
        [EnumMember(Value = "USER_CONTROL_SETTINGS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "USER_CONTROL_ALLOWED")]
        UserControlAllowed,
        [EnumMember(Value = "USER_CONTROL_DISALLOWED")]
        UserControlDisallowed
    }
}
