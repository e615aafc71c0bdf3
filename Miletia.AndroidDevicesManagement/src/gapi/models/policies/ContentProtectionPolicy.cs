/*
 * Converts content protection choices between JSON strings and enum members through
 * StringEnumConverter.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ContentProtectionPolicy
    {
        [EnumMember(Value = "CONTENT_PROTECTION_POLICY_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "CONTENT_PROTECTION_DISABLED")]
        ContentProtectionDisabled,
        [EnumMember(Value = "CONTENT_PROTECTION_ENFORCED")]
        ContentProtectionEnforced,
        /// <summary>
        /// ContentProtectionUserChoice comes last, so its integer value is 3, after Disabled at 1
        /// and Enforced at 2.
        /// </summary>
        [EnumMember(Value = "CONTENT_PROTECTION_USER_CHOICE")]
        ContentProtectionUserChoice,
    }
}
