/*
 * Reasons for non-compliance, read from and written to JSON as their EnumMember strings, so
 * "APP_NOT_INSTALLED" becomes AppNotInstalled. Those strings must match the API text exactly,
 * while the C# member names do not appear in JSON.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models
{
    /// <summary>
    /// No member sets a number, so the values run from 0 to 10 in declaration order. Inserting a
    /// member shifts the value of every later one.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum NonComplianceReason
    {
        /// <summary>
        /// This value is disallowed.
        /// </summary>
        [EnumMember(Value = "NON_COMPLIANCE_REASON_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "API_LEVEL")]
        ApiLevel,
        [EnumMember(Value = "MANAGEMENT_MODE")]
        ManagementMode,
        [EnumMember(Value = "USER_ACTION")]
        UserAction,
        [EnumMember(Value = "INVALID_VALUE")]
        InvalidValue,
        [EnumMember(Value = "APP_NOT_INSTALLED")]
        AppNotInstalled,
        [EnumMember(Value = "UNSUPPORTED")]
        Unsupported,
        [EnumMember(Value = "APP_INSTALLED")]
        AppInstalled,
        [EnumMember(Value = "PENDING")]
        Pending,
        [EnumMember(Value = "APP_INCOMPATIBLE")]
        AppIncompatible,
        [EnumMember(Value = "APP_NOT_UPDATED")]
        AppNotUpdated
    }
}
