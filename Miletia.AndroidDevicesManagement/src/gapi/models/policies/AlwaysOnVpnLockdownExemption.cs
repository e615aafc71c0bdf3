/*
 * Translates VPN lockdown enforcement or exemption between JSON strings and enum members, using
 * the EnumMember values rather than the shorter names Enforced and Exemption.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AlwaysOnVpnLockdownExemption
    {
        [EnumMember(Value = "ALWAYS_ON_VPN_LOCKDOWN_EXEMPTION_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "VPN_LOCKDOWN_ENFORCED")]
        Enforced,
        [EnumMember(Value = "VPN_LOCKDOWN_EXEMPTION")]
        Exemption,
    }
}
