/*
 * Holds the default setting for work profile widgets, serialized as the
 * WORK_PROFILE_WIDGETS_DEFAULT_ strings. Allowed here and WorkProfileWidgets.Allowed both equal 1
 * but write different strings.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WorkProfileWidgetsDefault
    {
        [EnumMember(Value = "WORK_PROFILE_WIDGETS_DEFAULT_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "WORK_PROFILE_WIDGETS_DEFAULT_ALLOWED")]
        Allowed,
        [EnumMember(Value = "WORK_PROFILE_WIDGETS_DEFAULT_DISALLOWED")]
        Disallowed
    }
}
