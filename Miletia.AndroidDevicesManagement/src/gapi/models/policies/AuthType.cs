/*
 * Maps APN authentication types to their JSON strings; StringEnumConverter writes the EnumMember
 * value for each member, such as AUTH_TYPE_PAP_OR_CHAP for AuthTypePapOrChap.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AuthType
    {
        [EnumMember(Value = "AUTH_TYPE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "AUTH_TYPE_NONE")]
        AuthTypeNone,
        [EnumMember(Value = "AUTH_TYPE_PAP")]
        AuthTypePap,
        [EnumMember(Value = "AUTH_TYPE_CHAP")]
        AuthTypeChap,
        [EnumMember(Value = "AUTH_TYPE_PAP_OR_CHAP")]
        AuthTypePapOrChap,
    }
}
