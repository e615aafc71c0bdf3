/*
 * Converts the cross-profile copy-paste choice between JSON strings and enum members.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CrossProfileCopyPaste
    {
        [EnumMember(Value = "CROSS_PROFILE_COPY_PASTE_UNSPECIFIED")]
        Unspecified,
        /// <summary>
        /// Disallowed maps to COPY_FROM_WORK_TO_PERSONAL_DISALLOWED, a string without the
        /// CROSS_PROFILE_COPY_PASTE prefix that the other members use.
        /// </summary>
        [EnumMember(Value = "COPY_FROM_WORK_TO_PERSONAL_DISALLOWED")]
        Disallowed,
        [EnumMember(Value = "CROSS_PROFILE_COPY_PASTE_ALLOWED")]
        Allowed,
    }
}
