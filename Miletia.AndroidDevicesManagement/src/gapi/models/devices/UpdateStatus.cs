using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Whether a system update is waiting on the device.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UpdateStatus
    {
        /// <summary>
        /// The member is named Unspecified, but its wire code is UPDATE_STATUS_UNKNOWN, meaning the
        /// device did not report.
        /// </summary>
        [EnumMember(Value = "UPDATE_STATUS_UNKNOWN")]
        Unspecified, // Unknown. Device didn't report.
        [EnumMember(Value = "UP_TO_DATE")]
        UpToDate, // Device is up to date.
        /// <summary>
        /// Detection depends on the device, so UP_TO_DATE is not a guarantee.
        /// </summary>
        [EnumMember(Value = "UNKNOWN_UPDATE_AVAILABLE")]
        UnknownUpdateAvailable, // A system update is available to install, but it isn't known whether it contains security fixes. Depends on devices used. Not all devices reliably detect OS updates.
        [EnumMember(Value = "SECURITY_UPDATE_AVAILABLE")]
        SecurityUpdateAvailable, // A system update is available to install, and it contains security fixes. Depends on devices used. Not all devices reliably detect OS updates.
        /// <summary>
        /// Unlike the two codes above, this one says nothing about security fixes.
        /// </summary>
        [EnumMember(Value = "OS_UPDATE_AVAILABLE")]
        OsUpdateAvailable, // An OS update is available to install.
    }
}
