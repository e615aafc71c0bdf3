using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Maps the device idle requirement for installs to JSON strings through StringEnumConverter,
    /// using each member's EnumMember value.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DeviceIdleConstraint
    {
        [EnumMember(Value = "DEVICE_IDLE_CONSTRAINT_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "DEVICE_IDLE_NOT_REQUIRED")]
        DeviceIdleNotRequired,
        [EnumMember(Value = "INSTALL_ONLY_WHEN_DEVICE_IDLE")]
        InstallOnlyWhenDeviceIdle,
    }
}
