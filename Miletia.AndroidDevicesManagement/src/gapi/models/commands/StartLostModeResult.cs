using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    /// <summary>
    /// The status the service reports after a start lost mode command.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum StartLostModeResult
    {
        /// <summary>
        /// Default value, so a result that was never filled in reads as this code, not as SUCCESS.
        /// </summary>
        [EnumMember(Value = "STATUS_UNSPECIFIED")]
        Unspecified, // Unspecified. Defaults to doing nothing.
        [EnumMember(Value = "SUCCESS")]
        Success, // Success.
        /// <summary>
        /// This and the next code are refusals within a 24 hour window, not errors, so the command
        /// may succeed if sent later.
        /// </summary>
        [EnumMember(Value = "RESET_PASSWORD_RECENTLY")]
        ResetPasswordRecently, // Lost mode is blocked because the device changed password very recently, which means that the device user may not know what their device's password is. A start lost mode command is allowed at 24 hours after a successful reset password command.
        [EnumMember(Value = "USER_EXIT_LOST_MODE_RECENTLY")]
        UserExitLostModeRecently, // Lost mode is blocked because the user exited lost mode very recently (and may not want to turn it back on again). A start lost mode command is allowed at 24 hours after the user exited lost mode.
        /// <summary>
        /// This is reported when lost mode is already on; it is not counted as SUCCESS.
        /// </summary>
        [EnumMember(Value = "ALREADY_IN_LOST_MODE")]
        AlreadyInLostMode, // Lost mode is already on, and does not need to be re-enabled.
    }
}
