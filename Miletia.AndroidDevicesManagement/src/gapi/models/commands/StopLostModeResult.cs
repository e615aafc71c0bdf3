using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    /// <summary>
    /// The status the service reports after a stop lost mode command.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum StopLostModeResult
    {
        [EnumMember(Value = "STATUS_UNSPECIFIED")]
        Unspecified, // Unspecified. Defaults to doing nothing.
        [EnumMember(Value = "SUCCESS")]
        Success, // Success.
        /// <summary>
        /// Reported instead of SUCCESS when the device was not in lost mode.
        /// </summary>
        [EnumMember(Value = "NOT_IN_LOST_MODE")]
        NotInLostMode, // Device was not in lost mode when stop request was received.
    }
}
