using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.log_events
{
    /// <summary>
    /// Kind of security or network log event from the device; the matching Status says whether it
    /// succeeded.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EventType
    {
        /// <summary>
        /// The service does not accept this value, yet it is default(T), so an event never assigned
        /// a type is written as this code.
        /// </summary>
        [EnumMember(Value = "EVENT_TYPE_UNSPECIFIED")]
        Unspecified, // This value is disallowed.
        /// <summary>
        /// This and ADB_SHELL_INTERACTIVE differ: a single executed command versus an opened
        /// session.
        /// </summary>
        [EnumMember(Value = "ADB_SHELL_COMMAND")]
        AdbShellCommand, // An adb shell command was executed.
        [EnumMember(Value = "ADB_SHELL_INTERACTIVE")]
        AdbShellInteractive, // An adb shell session was opened.
        [EnumMember(Value = "APP_PROCESS_START")]
        AppProcessStart, // An app process was started.
        /// <summary>
        /// Dismissal itself is separate from the authentication attempt that comes before it.
        /// </summary>
        [EnumMember(Value = "KEYGUARD_DISMISSED")]
        KeyguardDismissed, // A keyguard was dismissed.
        /// <summary>
        /// Attempts are logged whether or not they succeed; the Status tells them apart.
        /// </summary>
        [EnumMember(Value = "KEYGUARD_DISMISS_AUTH_ATTEMPT")]
        KeyguardDismissAuthAttempt, // A keyguard dismiss authentication attempt was made.
        [EnumMember(Value = "KEYGUARD_SECURED")]
        KeyguardSecured, // A keyguard became secured.
        /// <summary>
        /// Direction matters: pulled means data left the device, pushed means data reached it.
        /// </summary>
        [EnumMember(Value = "FILE_PULLED")]
        FilePulled, // A file was pulled from the device.
        [EnumMember(Value = "FILE_PUSHED")]
        FilePushed, // A file was pushed to the device.
        /// <summary>
        /// Installing and removing a CA certificate are separate events, so track them in pairs.
        /// </summary>
        [EnumMember(Value = "CERT_AUTHORITY_INSTALLED")]
        CertAuthorityInstalled, // A CA certificate was installed.
        [EnumMember(Value = "CERT_AUTHORITY_REMOVED")]
        CertAuthorityRemoved, // A CA certificate was removed.
        [EnumMember(Value = "CERT_VALIDATION_FAILURE")]
        CertValidationFailure, // A certificate validation error occurred.
        [EnumMember(Value = "CRYPTO_SELF_TEST_COMPLETED")]
        CryptoSelfTestCompleted, // A crypto self test completed.
        /// <summary>
        /// Key lifecycle events are destruction, generation, import and integrity violation; only
        /// the last one reports a detected problem.
        /// </summary>
        [EnumMember(Value = "KEY_DESTRUCTION")]
        KeyDestruction, // A key destruction event occurred.
        [EnumMember(Value = "KEY_GENERATED")]
        KeyGenerated, // A key was generated.
        [EnumMember(Value = "KEY_IMPORT")]
        KeyImport, // A key was imported.
        [EnumMember(Value = "KEY_INTEGRITY_VIOLATION")]
        KeyIntegrityViolation, // A cryptographic key integrity violation was detected.
        /// <summary>
        /// Logging start and stop events frame gaps in the log, so events between a stop and the
        /// next start are missing.
        /// </summary>
        [EnumMember(Value = "LOGGING_STARTED")]
        LoggingStarted, // Logging started. 
        [EnumMember(Value = "LOGGING_STOPPED")]
        LoggingStopped, // Logging stopped.
        /// <summary>
        /// A critical buffer size may mean older events were lost.
        /// </summary>
        [EnumMember(Value = "LOG_BUFFER_SIZE_CRITICAL")]
        LogBufferSizeCritical, // The log buffer size was critical.
        [EnumMember(Value = "MEDIA_MOUNT")]
        MediaMount, // A media device was mounted.
        [EnumMember(Value = "MEDIA_UNMOUNT")]
        MediaUnmount, // A media device was unmounted.
        [EnumMember(Value = "OS_SHUTDOWN")]
        OsShutdown, // The OS was shutdown.
        [EnumMember(Value = "OS_STARTUP")]
        OsStartup, // The OS startup completed.
        /// <summary>
        /// Raised for a remote lock, not for the user locking the screen.
        /// </summary>
        [EnumMember(Value = "REMOTE_LOCK")]
        RemoteLock, // A remote trigger of lockNow occurred.
        [EnumMember(Value = "WIPE_FAILURE")]
        WipeFailure, // A wipe failure occurred.
        /// <summary>
        /// CONNECT and DNS are network events, listed in the same enum as security events.
        /// </summary>
        [EnumMember(Value = "CONNECT")]
        Connect, // Incoming or outgoing network connect event.
        [EnumMember(Value = "DNS")]
        Dns, // DNS lookup event.
        /// <summary>
        /// Logged for each failed attempt only, so repeated entries are expected.
        /// </summary>
        [EnumMember(Value = "STOP_LOST_MODE_USER_ATTEMPT")]
        StopLostModeUserAttempt, // Each unsuccessful attempt to exit the lost mode.
        /// <summary>
        /// This and LOST_MODE_LOCATION occur only while the device is in lost mode.
        /// </summary>
        [EnumMember(Value = "LOST_MODE_OUTGOING_PHONE_CALL")]
        LostModeOutgoingPhoneCall, // An outgoing phone call placed in lost mode.
        [EnumMember(Value = "LOST_MODE_LOCATION")]
        LostModeLocation, // A location update sent while in lost mode.
        /// <summary>
        /// Marks completed enrollment; enrollment notifications are carried by NotificationType.
        /// </summary>
        [EnumMember(Value = "ENROLLMENT_COMPLETE")]
        EnrollmentComplete, // Device enrollment successfully completed.
        /// <summary>
        /// Added and removed are separate events, so one restriction change produces one entry.
        /// </summary>
        [EnumMember(Value = "USER_RESTRICTION_ADDED")]
        UserRestrictionAdded, // A user restriction was added.
        [EnumMember(Value = "USER_RESTRICTION_REMOVED")]
        UserRestrictionRemoved, // A user restriction was removed.
    }
}
