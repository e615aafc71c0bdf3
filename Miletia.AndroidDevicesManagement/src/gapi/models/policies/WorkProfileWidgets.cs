/*
 * Allows or disallows work profile widgets, mapped by StringEnumConverter to the
 * WORK_PROFILE_WIDGETS_ strings. It is a separate type from WorkProfileWidgetsDefault, even though
 * their members share names.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WorkProfileWidgets
    {
        [EnumMember(Value = "WORK_PROFILE_WIDGETS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "WORK_PROFILE_WIDGETS_ALLOWED")]
        Allowed,
        [EnumMember(Value = "WORK_PROFILE_WIDGETS_DISALLOWED")]
        Disallowed
    }
}
