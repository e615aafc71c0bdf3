using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    /// <summary>
    /// The operations table stores this enum, so renaming or renumbering members changes how
    /// existing rows read back. On the wire the EnumMember texts are written (StringEnumConverter).
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CommandType
    {
        /// <summary>
        /// The value of an unset field; it names no command.
        /// </summary>
        [EnumMember(Value = "COMMAND_TYPE_UNSPECIFIED")]
        Unspecified = 0,

        [EnumMember(Value = "LOCK")]
        Lock = 1,
        [EnumMember(Value = "RESET_PASSWORD")]
        ResetPassword = 2,
        [EnumMember(Value = "REBOOT")]
        Reboot = 3,

        /// <summary>
        /// Wipes the device, or the work profile on a company-owned device. 
        /// The device will go back to the out-of-box experience, and can then be re-provisioned.
        /// </summary>
        /// <remarks>
        /// Note: When this command is in progress, the device reports {@code policyCompliant} as {@code false}.
        /// Avoid sending other commands, such as LOCK, while the device is wiping;
        /// otherwise the device might end up in an unpredictable state.
        /// </remarks>
        [EnumMember(Value = "WIPE")]
        Wipe = 4,

        [EnumMember(Value = "STOP_LOST_MODE")]
        StopLostMode = 5,
        [EnumMember(Value = "START_LOST_MODE")]
        StartLostMode = 6,

        /// <summary>
        /// Clears the data of the specified app.
        /// </summary>
        /// <remarks>Allowed from Android API 28 and above.</remarks>
        [EnumMember(Value = "CLEAR_APP_DATA")]
        ClearAppData = 7,

        [EnumMember(Value = "RELINQUISH_OWNERSHIP")]
        RelinquishOwnership = 8
    }
}
