/*
 * Selects the private DNS mode: off, opportunistic, or a provider host name. StringEnumConverter
 * writes the EnumMember strings, and the host name itself is not held by this type.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PrivateDnsMode
    {
        [EnumMember(Value = "PRIVATE_DNS_MODE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "PRIVATE_DNS_MODE_OFF")]
        PrivateDnsModeOff,
        [EnumMember(Value = "PRIVATE_DNS_MODE_OPPORTUNISTIC")]
        PrivateDnsModeOpportunistic,
        [EnumMember(Value = "PRIVATE_DNS_MODE_PROVIDER_HOSTNAME")]
        PrivateDnsModeProviderHostname
    }
}
