/*
 * Chooses automatic, windowed or postponed system updates, converted by StringEnumConverter. The
 * enum holds only the update type, not any window times.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SystemUpdateType
    {
        [EnumMember(Value = "SYSTEM_UPDATE_TYPE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "AUTOMATIC")]
        Automatic,
        [EnumMember(Value = "WINDOWED")]
        Windowed,
        [EnumMember(Value = "POSTPONE")]
        Postpone
    }
}
