using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// The reason an app installation did not finish.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum InstallationFailureReason
    {
        /// <summary>
        /// Default value when no reason was given; the service uses UNKNOWN for a reason it could
        /// not name.
        /// </summary>
        [EnumMember(Value = "INSTALLATION_FAILURE_REASON_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "INSTALLATION_FAILURE_REASON_UNKNOWN")]
        Unknown, // Unknown.
        /// <summary>
        /// The install has not failed yet, so a later report may show success.
        /// </summary>
        [EnumMember(Value = "IN_PROGRESS")]
        InProgress, // The installation is still in progress.
        /// <summary>
        /// Covers both an unpublished package and a device or user restriction; the code does not
        /// say which.
        /// </summary>
        [EnumMember(Value = "NOT_FOUND")]
        NotFound, // Package has not been published or a device or user restriction is in place.
        [EnumMember(Value = "NOT_COMPATIBLE_WITH_DEVICE")]
        NotCompatibleWithDevice, // The app is not compatible with the device.
        [EnumMember(Value = "NOT_APPROVED")]
        NotApproved, // The app has not been approved.
        [EnumMember(Value = "PERMISSIONS_NOT_ACCEPTED")]
        PermissionsNotAccepted, // New permissions in app update need to be accepted from user.
        [EnumMember(Value = "NOT_AVAILABLE_IN_COUNTRY")]
        NotAvailableInCountry, // Package is not available for the user's country.
        /// <summary>
        /// The license count has run out, so the install fails until licenses are added.
        /// </summary>
        [EnumMember(Value = "NO_LICENSES_REMAINING")]
        NoLicensesRemaining, // No more licenses remaining.
        /// <summary>
        /// Concerns the enterprise, not the device: every install fails while enrollment with
        /// Managed Google Play is missing.
        /// </summary>
        [EnumMember(Value = "NOT_ENROLLED")]
        NotEnrolled, // Enterprise is no longer enrolled with Managed Google Play.
        /// <summary>
        /// The user account itself is invalid, so retries for the same user will not help.
        /// </summary>
        [EnumMember(Value = "USER_INVALID")]
        UserInvalid, // User is invalid, for example, deleted from domain, or not provisioned for specific applications, or has been deleted from the Google Play Managed Google Play Accounts Enterprise account.
    }
}
