using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// How the device is managed; it decides which commands are allowed (see
    /// CommandErrorCode.ManagementMode).
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ManagementMode
    {
        /// <summary>
        /// Default value when the mode is not reported.
        /// </summary>
        [EnumMember(Value = "MANAGEMENT_MODE_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "DEVICE_OWNER")]
        DeviceOwner, // The device is managed by means of device owner with full control.
        /// <summary>
        /// Profile owner also occurs on fully managed devices, so it does not by itself mean a work
        /// profile.
        /// </summary>
        [EnumMember(Value = "PROFILE_OWNER")]
        ProfileOwner, // The device is managed by means of profile owner. This mode can be on a fully managed device or a work profile.
    }
}
