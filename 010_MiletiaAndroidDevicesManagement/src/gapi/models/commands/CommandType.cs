using System.Runtime.Serialization;
using Miletia.AndroidDevicesManagement.Dao.Pocos;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    /// <summary>
    /// The operations table stores this enum, so renaming or renumbering members changes how
    /// existing rows read back. There is no StringEnumConverter attribute, so Newtonsoft writes
    /// these as numbers unless the serializer adds one.
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// This member has no EnumMember text. It is the value of an unset field and names no
        /// command.
        /// </summary>
        Unspecified = 0,

        [EnumMember(Value = Devices.Commands.COMMAND_LOCK)]
        Lock = 1,
        [EnumMember(Value = Devices.Commands.COMMAND_RESET_PASSWORD)]
        ResetPassword = 2,
        [EnumMember(Value = Devices.Commands.COMMAND_REBOOT)]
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
        [EnumMember(Value = Devices.Commands.COMMAND_WIPE)]
        Wipe = 4,

        [EnumMember(Value = Devices.Commands.COMMAND_STOP_LOST_MODE)]
        StopLostMode = 5,
        [EnumMember(Value = Devices.Commands.COMMAND_START_LOST_MODE)]
        StartLostMode = 6,

        /// <summary>
        /// Clears the data of the specified app.
        /// </summary>
        /// <remarks>Allowed from Android API 28 and above.</remarks>
        [EnumMember(Value = Devices.Commands.COMMAND_CLEAR_APP_DATA)]
        ClearAppData = 7
    }
}
