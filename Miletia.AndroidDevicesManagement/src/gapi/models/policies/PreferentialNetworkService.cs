/*
 * Switches preferential network service on or off. StringEnumConverter reads and writes the
 * EnumMember strings, and any other incoming string makes deserialization throw.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PreferentialNetworkService
    {
        [EnumMember(Value = "PREFERENTIAL_NETWORK_SERVICE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "PREFERENTIAL_NETWORK_SERVICE_DISABLED")]
        Disabled,
        [EnumMember(Value = "PREFERENTIAL_NETWORK_SERVICE_ENABLED")]
        Enabled
    }
}
