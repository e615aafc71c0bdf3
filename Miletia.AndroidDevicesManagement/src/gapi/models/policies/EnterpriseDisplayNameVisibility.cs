using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Converts the visibility of the enterprise display name between JSON strings and enum members
    /// through StringEnumConverter and EnumMember.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnterpriseDisplayNameVisibility
    {
        [EnumMember(Value = "ENTERPRISE_DISPLAY_NAME_VISIBILITY_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ENTERPRISE_DISPLAY_NAME_VISIBLE")]
        EnterpriseDisplayNameVisible,
        [EnumMember(Value = "ENTERPRISE_DISPLAY_NAME_NOT_VISIBLE")]
        EnterpriseDisplayNameNotVisible,
    }
}
