using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Converts settings access choices between JSON strings and enum members; AccessAllowed is
    /// written as SETTINGS_ACCESS_ALLOWED.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DeviceSettings
    {
        [EnumMember(Value = "DEVICE_SETTINGS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "SETTINGS_ACCESS_ALLOWED")]
        AccessAllowed,
        [EnumMember(Value = "SETTINGS_ACCESS_BLOCKED")]
        AccessBlocked,
    }
}
