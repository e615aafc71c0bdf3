/*
 * Allows or disallows the private space, serialized by StringEnumConverter as the EnumMember
 * strings. The trailing comma after the last member has no effect.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PrivateSpacePolicy
    {
        [EnumMember(Value = "PRIVATE_SPACE_POLICY_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "PRIVATE_SPACE_ALLOWED")]
        PrivateSpaceAllowed,
        [EnumMember(Value = "PRIVATE_SPACE_DISALLOWED")]
        PrivateSpaceDisallowed,
    }
}
