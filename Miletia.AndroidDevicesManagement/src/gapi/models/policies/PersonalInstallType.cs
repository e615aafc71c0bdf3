/*
 * Marks an app as blocked or available, read and written as BLOCKED or AVAILABLE; the zero default
 * maps to INSTALL_TYPE_UNSPECIFIED.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PersonalInstallType
    {
        [EnumMember(Value = "INSTALL_TYPE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "BLOCKED")]
        Blocked,
        [EnumMember(Value = "AVAILABLE")]
        Available
    }
}
