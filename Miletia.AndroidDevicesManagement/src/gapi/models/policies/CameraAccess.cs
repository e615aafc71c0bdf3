/*
 * Converts camera access choices between JSON strings and enum members; on reading,
 * StringEnumConverter rejects a string that matches no member with a JsonSerializationException.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CameraAccess
    {
        [EnumMember(Value = "CAMERA_ACCESS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "CAMERA_ACCESS_USER_CHOICE")]
        UserChoice,
        [EnumMember(Value = "CAMERA_ACCESS_DISABLED")]
        Disabled,
        [EnumMember(Value = "CAMERA_ACCESS_ENFORCED")]
        Enforced,
    }
}
