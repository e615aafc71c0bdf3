/*
 * Converts the assist-content choice between its JSON strings and enum members, writing
 * ASSIST_CONTENT_ALLOWED or ASSIST_CONTENT_DISALLOWED rather than the C# names.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AssistContentPolicy
    {
        [EnumMember(Value = "ASSIST_CONTENT_POLICY_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ASSIST_CONTENT_ALLOWED")]
        AssistContentAllowed,
        [EnumMember(Value = "ASSIST_CONTENT_DISALLOWED")]
        AssistContentDisallowed,
    }
}
