/*
 * Holds the MVNO match type, written to JSON as SPN, IMSI, GID or ICCID through
 * StringEnumConverter, or as MVNO_TYPE_UNSPECIFIED for the zero default.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MvnoType
    {
        [EnumMember(Value = "MVNO_TYPE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "SPN")]
        Spn,
        [EnumMember(Value = "IMSI")]
        Imsi,
        [EnumMember(Value = "GID")]
        Gid,
        [EnumMember(Value = "ICCID")]
        Iccid
    }
}
