/*
 * Allows or disallows printing. StringEnumConverter maps the values to the PRINTING_ strings, with
 * PRINTING_POLICY_UNSPECIFIED as the zero default.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PrintingPolicy
    {
        [EnumMember(Value = "PRINTING_POLICY_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "PRINTING_DISALLOWED")]
        PrintingDisallowed,
        [EnumMember(Value = "PRINTING_ALLOWED")]
        PrintingAllowed
    }
}
