/*
 * Sets whether permission requests are prompted, granted or denied. StringEnumConverter serializes
 * the values as their EnumMember strings, with PERMISSION_POLICY_UNSPECIFIED for the zero default.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PermissionPolicy
    {
        [EnumMember(Value = "PERMISSION_POLICY_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "PROMPT")]
        Prompt,
        [EnumMember(Value = "GRANT")]
        Grant,
        [EnumMember(Value = "DENY")]
        Deny
    }
}
