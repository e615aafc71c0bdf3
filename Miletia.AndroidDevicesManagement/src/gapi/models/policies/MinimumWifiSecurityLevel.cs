/*
 * Converts minimum Wi-Fi security levels to and from their JSON strings through
 * StringEnumConverter and the EnumMember values. The members are declared, and numbered 1 to 4,
 * from open network security to 192-bit enterprise security.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MinimumWifiSecurityLevel
    {
        [EnumMember(Value = "MINIMUM_WIFI_SECURITY_LEVEL_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "OPEN_NETWORK_SECURITY")]
        OpenNetworkSecurity,
        [EnumMember(Value = "PERSONAL_NETWORK_SECURITY")]
        PersonalNetworkSecurity,
        [EnumMember(Value = "ENTERPRISE_NETWORK_SECURITY")]
        EnterpriseNetworkSecurity,
        [EnumMember(Value = "ENTERPRISE_BIT192_NETWORK_SECURITY")]
        EnterpriseBit192NetworkSecurity
    }
}
