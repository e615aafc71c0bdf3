/*
 * Maps the connected work and personal app choice to JSON strings; note that Disallowed comes
 * before Allowed here, so their integer values are 1 and 2.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConnectedWorkAndPersonalApp
    {
        [EnumMember(Value = "CONNECTED_WORK_AND_PERSONAL_APP_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "CONNECTED_WORK_AND_PERSONAL_APP_DISALLOWED")]
        Disallowed,
        [EnumMember(Value = "CONNECTED_WORK_AND_PERSONAL_APP_ALLOWED")]
        Allowed,
    }
}
