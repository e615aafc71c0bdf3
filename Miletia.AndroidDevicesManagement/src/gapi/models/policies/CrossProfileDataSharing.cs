using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Converts the cross-profile data sharing levels between JSON strings and enum members with
    /// StringEnumConverter.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CrossProfileDataSharing
    {
        [EnumMember(Value = "CROSS_PROFILE_DATA_SHARING_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "CROSS_PROFILE_DATA_SHARING_DISALLOWED")]
        Disallowed,
        /// <summary>
        /// FromWorkToPersonalDisallowed is written as
        /// DATA_SHARING_FROM_WORK_TO_PERSONAL_DISALLOWED, with no CROSS_PROFILE prefix.
        /// </summary>
        [EnumMember(Value = "DATA_SHARING_FROM_WORK_TO_PERSONAL_DISALLOWED")]
        FromWorkToPersonalDisallowed,
        [EnumMember(Value = "CROSS_PROFILE_DATA_SHARING_ALLOWED")]
        Allowed,
    }
}
