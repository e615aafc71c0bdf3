/*
 * Converts the work and personal lock choice between JSON strings and enum members with
 * StringEnumConverter.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.password
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UnifiedLockSettings
    {
        /// <summary>
        /// Unspecified is member 0, so default(UnifiedLockSettings) has this value.
        /// </summary>
        [EnumMember(Value = "UNIFIED_LOCK_SETTINGS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ALLOW_UNIFIED_WORK_AND_PERSONAL_LOCK")]
        AllowUnifiedWorkAndPersonalLock,
        [EnumMember(Value = "REQUIRE_SEPARATE_WORK_LOCK")]
        RequireSeparateWorkLock,
    }
}
