/*
 * Maps Common Criteria mode to JSON strings, so Enabled is written as COMMON_CRITERIA_MODE_ENABLED
 * and read back from that string.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CommonCriteriaMode
    {
        [EnumMember(Value = "COMMON_CRITERIA_MODE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "COMMON_CRITERIA_MODE_DISABLED")]
        Disabled,
        [EnumMember(Value = "COMMON_CRITERIA_MODE_ENABLED")]
        Enabled,
    }
}
