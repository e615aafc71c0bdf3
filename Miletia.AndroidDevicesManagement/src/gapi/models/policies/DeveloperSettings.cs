using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Converts the developer settings choice between JSON strings and enum members; Allowed is
    /// written as DEVELOPER_SETTINGS_ALLOWED.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DeveloperSettings
    {
        [EnumMember(Value = "DEVELOPER_SETTINGS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "DEVELOPER_SETTINGS_DISABLED")]
        Disabled,
        [EnumMember(Value = "DEVELOPER_SETTINGS_ALLOWED")]
        Allowed,
    }
}
