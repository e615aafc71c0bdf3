/*
 * Lets Newtonsoft.Json read and write the password-unlock requirement as the upper-case EnumMember
 * strings instead of the C# member names.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.password
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum RequirePasswordUnlock
    {
        [EnumMember(Value = "REQUIRE_PASSWORD_UNLOCK_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "USE_DEFAULT_DEVICE_TIMEOUT")]
        UseDefaultDeviceTimeout,
        [EnumMember(Value = "REQUIRE_EVERY_DAY")]
        RequireEveryDay,
    }
}
