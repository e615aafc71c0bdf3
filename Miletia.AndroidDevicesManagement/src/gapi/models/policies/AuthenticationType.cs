/*
 * Converts whether authentication is required between JSON strings and enum members using
 * StringEnumConverter and the EnumMember values.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AuthenticationType
    {
        [EnumMember(Value = "AUTHENTICATION_TYPE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "AUTHENTICATION_NOT_REQUIRED")]
        AuthenticationNotRequired,
        [EnumMember(Value = "AUTHENTICATION_REQUIRED")]
        AuthenticationRequired,
    }
}
