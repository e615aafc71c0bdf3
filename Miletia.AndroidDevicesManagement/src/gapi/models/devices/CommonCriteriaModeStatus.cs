using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Members keep the long prefix from the wire names.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CommonCriteriaModeStatus
    {
        /// <summary>
        /// First member and default, so a missing status reads as unknown rather than disabled.
        /// </summary>
        [EnumMember(Value = "COMMON_CRITERIA_MODE_STATUS_UNKNOWN")]
        CommonCriteriaModeStatusUnknown, // Unknown.
        /// <summary>
        /// Covers both turned off and not supported, so this code alone does not say which.
        /// </summary>
        [EnumMember(Value = "COMMON_CRITERIA_MODE_DISABLED")]
        CommonCriteriaModeStatusDisabled, // Common Criteria Mode is disabled or device does not support Common Criteria Mode.
        [EnumMember(Value = "COMMON_CRITERIA_MODE_ENABLED")]
        CommonCriteriaModeStatusEnabled, // Common Criteria Mode is enabled.
    }
}
