using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    /// <summary>
    /// Renaming a member is harmless on the wire; changing an EnumMember value changes the JSON
    /// that is sent and accepted.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CommandType
    {
        /// <summary>
        /// Listed first, so a command whose type was never assigned is sent with this code, not
        /// with LOCK.
        /// </summary>
        [EnumMember(Value = "COMMAND_TYPE_UNSPECIFIED")]
        Unspecified, // A command with unset type.
        [EnumMember(Value = "LOCK")]
        Lock, // A command to lock the device. https://developer.android.com/reference/android/app/admin/DevicePolicyManager#lockNow_1
        [EnumMember(Value = "RESET_PASSWORD")]
        ResetPassword, // A command to reset device's password. https://developer.android.com/reference/android/app/admin/DevicePolicyManager#resetPassword_2
        [EnumMember(Value = "REBOOT")]
        Reboot, // A command to reboot the device. https://developer.android.com/reference/android/app/admin/DevicePolicyManager#reboot_1
        /// <summary>
        /// The EnumMember text, not the member name, is what the service receives; keep it exact
        /// when editing.
        /// </summary>
        [EnumMember(Value = "RELINQUISH_OWNERSHIP")]
        RelinquishOwnership, // A command to relinquish ownership of the device. https://developer.android.com/reference/android/app/admin/DevicePolicyManager#clearDeviceOwnerApp.
        [EnumMember(Value = "CLEAR_APP_DATA")]
        ClearAppData, // A command to clear the data of a package. https://developer.android.com/reference/android/app/admin/DevicePolicyManager#clearApplicationUserData_1
        /// <summary>
        /// Start and stop are separate types, and their results come back as StartLostModeResult
        /// and StopLostModeResult.
        /// </summary>
        [EnumMember(Value = "START_LOST_MODE")]
        StartLostMode, // A command to start lost mode. https://developers.google.com/android/work/start-lost-mode
        [EnumMember(Value = "STOP_LOST_MODE")]
        StopLostMode, // A command to stop lost mode. https://developers.google.com/android/work/start-lost-mode
    }
}
