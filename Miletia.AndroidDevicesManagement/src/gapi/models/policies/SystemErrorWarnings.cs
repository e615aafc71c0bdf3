/*
 * Turns system error warnings on or mutes them. StringEnumConverter maps Enabled and Muted to
 * ERROR_AND_WARNINGS_ENABLED and ERROR_AND_WARNINGS_MUTED.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SystemErrorWarnings
    {
        [EnumMember(Value = "SYSTEM_ERROR_WARNINGS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "ERROR_AND_WARNINGS_ENABLED")]
        Enabled,
        [EnumMember(Value = "ERROR_AND_WARNINGS_MUTED")]
        Muted
    }
}
