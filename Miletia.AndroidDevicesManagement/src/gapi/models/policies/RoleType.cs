/*
 * Has only one role besides Unspecified, COMPANION_APP, so StringEnumConverter rejects any other
 * role string on read.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum RoleType
    {
        [EnumMember(Value = "ROLE_TYPE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "COMPANION_APP")]
        CompanionApp
    }
}
