/*
 * Sets what the status bar shows. On the wire, the short names Enabled and Disabled stand for
 * NOTIFICATIONS_AND_SYSTEM_INFO_ENABLED and NOTIFICATIONS_AND_SYSTEM_INFO_DISABLED, converted by
 * StringEnumConverter.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum StatusBar
    {
        [EnumMember(Value = "STATUS_BAR_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "NOTIFICATIONS_AND_SYSTEM_INFO_ENABLED")]
        Enabled,
        [EnumMember(Value = "NOTIFICATIONS_AND_SYSTEM_INFO_DISABLED")]
        Disabled,
        [EnumMember(Value = "SYSTEM_INFO_ONLY")]
        SystemInfoOnly
    }
}
