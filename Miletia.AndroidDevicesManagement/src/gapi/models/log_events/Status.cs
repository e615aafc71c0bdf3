using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.log_events
{
    /// <summary>
    /// Result of an action recorded in a log event.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Status
    {
        /// <summary>
        /// The service does not accept this value, yet it is default(T), so an unset result is
        /// written as it.
        /// </summary>
        [EnumMember(Value = "STATUS_UNSPECIFIED")]
        Unspecified, // This value is disallowed.
        [EnumMember(Value = "ATTEMPT_SUCCEEDED")]
        AttemptSucceeded, // An attempt to perform an action was successful. Will be used for events like ADB_SHELL_COMMAND, FILE_PULLED etc.
        /// <summary>
        /// A failed attempt is still a logged event, not a missing one.
        /// </summary>
        [EnumMember(Value = "ATTEMPT_FAILED")]
        AttemptFailed, // An attempt to perform an action failed. Will be used for events like ADB_SHELL_COMMAND, FILE_PULLED etc.
    }
}
