/*
 * Maps each microphone access setting to its JSON string. Newtonsoft's StringEnumConverter reads
 * and writes the EnumMember values, so an unlisted string makes deserialization throw.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MicrophoneAccess
    {
        [EnumMember(Value = "MICROPHONE_ACCESS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "MICROPHONE_ACCESS_USER_CHOICE")]
        UserChoice,
        [EnumMember(Value = "MICROPHONE_ACCESS_DISABLED")]
        Disabled,
        [EnumMember(Value = "MICROPHONE_ACCESS_ENFORCED")]
        Enforced
    }
}
