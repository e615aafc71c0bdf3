using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Detailed non-compliance reason, grouped by the name prefix.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SpecificNonComplianceReason
    {
        /// <summary>
        /// The service does not accept this value, yet it is still default(T), so an unset field is
        /// written as it.
        /// </summary>
        [EnumMember(Value = "SPECIFIC_NON_COMPLIANCE_REASON_UNSPECIFIED")]
        Unspecified, // This value is disallowed.
        /// <summary>
        /// Not a policy violation: the user must confirm their screen lock before compliance can be
        /// checked.
        /// </summary>
        [EnumMember(Value = "PASSWORD_POLICIES_USER_CREDENTIALS_CONFIRMATION_REQUIRED")]
        PasswordPoliciesUserCredentialsConfirmationRequired, // Confirming credentials is required in DPC to launch dialog for user to enter their screen lock credentials.
        [EnumMember(Value = "PASSWORD_POLICIES_PASSWORD_EXPIRED")]
        PasswordPoliciesPasswordExpired, // Password has expired.
        [EnumMember(Value = "PASSWORD_POLICIES_PASSWORD_NOT_SUFFICIENT")]
        PasswordPoliciesPasswordNotSufficient, // The password doesn't comply with password policies.
        /// <summary>
        /// A generic failure with no further detail; ONC_WIFI_API_LEVEL is the specific case.
        /// </summary>
        [EnumMember(Value = "ONC_WIFI_INVALID_VALUE")]
        OncWifiInvalidValue, // Generic error for the case when the ONC Wi-Fi configuration is invalid. The reason is unknown.
        [EnumMember(Value = "ONC_WIFI_API_LEVEL")]
        OncWifiApiLevel, // The ONC Wi-Fi configuration is not supported by the API level on the device.
    }
}
