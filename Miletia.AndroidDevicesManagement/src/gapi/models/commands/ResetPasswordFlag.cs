using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    /// <summary>
    /// With [Flags], Newtonsoft writes a combined value as its codes joined by ", ", e.g.
    /// RequireEntry | LockNow gives "REQUIRE_ENTRY, LOCK_NOW", and it reads such a list back the
    /// same way.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    [Flags]
    public enum ResetPasswordFlag
    {
        /// <summary>
        /// Zero means no bit is set, so an empty or default value is written as this code.
        /// </summary>
        [EnumMember(Value = "RESET_PASSWORD_FLAG_UNSPECIFIED")]
        Unspecified = 0, // Unspecified. Defaults to doing nothing.
        [EnumMember(Value = "REQUIRE_ENTRY")]
        RequireEntry = 1 << 0, // Don't allow other admins to change the password again until the user has entered it.
        /// <summary>
        /// Each member must stay a distinct power of two (1, 2, 4) so that combined values split
        /// back into codes.
        /// </summary>
        [EnumMember(Value = "DO_NOT_ASK_CREDENTIALS_ON_BOOT")]
        DoNotAskCredentialsOnBoot = 1 << 1,// Don't ask for user credentials on device boot.
        [EnumMember(Value = "LOCK_NOW")]
        LockNow = 1 << 2, // Lock the device after the password is reset.
    }
}
