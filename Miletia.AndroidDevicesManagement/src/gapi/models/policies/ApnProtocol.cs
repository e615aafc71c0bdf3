/*
 * Maps APN protocol strings to enum members; StringEnumConverter writes each member's EnumMember
 * value in JSON.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ApnProtocol
    {
        [EnumMember(Value = "PROTOCOL_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "IP")]
        Ip,
        [EnumMember(Value = "IPV6")]
        Ipv6,
        /// <summary>
        /// Ipv4V6 travels as IPV4V6, so renaming the C# member leaves the JSON string unchanged as
        /// long as the attribute stays.
        /// </summary>
        [EnumMember(Value = "IPV4V6")]
        Ipv4V6,
        [EnumMember(Value = "PPP")]
        Ppp,
        [EnumMember(Value = "NON_IP")]
        NonIp,
        [EnumMember(Value = "UNSTRUCTURED")]
        Unstructured,
    }
}
