using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// The state is reported per app and has only two real values.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ApplicationState
    {
        /// <summary>
        /// Default value for an app whose state was not reported.
        /// </summary>
        [EnumMember(Value = "APPLICATION_STATE_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "REMOVED")]
        Removed, // The application was removed from the device.
        [EnumMember(Value = "INSTALLED")]
        Installed, // The application is installed on the device.
    }
}
