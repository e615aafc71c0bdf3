using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// The kind of app change that a device reports.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ApplicationEventType
    {
        /// <summary>
        /// First member, so default(ApplicationEventType) becomes this code even though the service
        /// never sends it.
        /// </summary>
        [EnumMember(Value = "APPLICATION_EVENT_TYPE_UNSPECIFIED")]
        Unspecified, // This value is not used.
        [EnumMember(Value = "INSTALLED")]
        Installed, // The app was installed.
        [EnumMember(Value = "CHANGED")]
        Changed, // The app was updated.
        [EnumMember(Value = "DATA_CLEARED")]
        DataCleared, // The app's data was cleared.
        [EnumMember(Value = "REMOVED")]
        Removed, // The app was removed.
        /// <summary>
        /// One package may be replaced by several, so one event does not map to exactly one new
        /// app.
        /// </summary>
        [EnumMember(Value = "REPLACED")]
        Replaced, // The app was replaced by one or more packages.
        [EnumMember(Value = "RESTARTED")]
        Restarted, // The app was restarted.
        [EnumMember(Value = "PINNED")]
        Pinned, // The app was pinned to the foreground.
        [EnumMember(Value = "UNPINNED")]
        Unpinned, // The app was unpinned from the foreground.
    }
}
