/*
 * Kind of managed Google domain, read from and written to JSON through the EnumMember strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.enterprises
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ManagedGoogleDomainType
    {
        /// <summary>
        /// Zero, so it is the enum's default value.
        /// </summary>
        [EnumMember(Value = "MANAGED_GOOGLE_DOMAIN_TYPE_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "TYPE_TEAM")]
        TypeTeam,
        [EnumMember(Value = "TYPE_DOMAIN")]
        TypeDomain,
    }
}
