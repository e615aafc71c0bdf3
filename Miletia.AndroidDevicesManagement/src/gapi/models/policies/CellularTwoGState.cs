/*
 * Maps the 2G cellular setting to its JSON strings with StringEnumConverter, which writes each
 * EnumMember value instead of the C# name.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CellularTwoGState
    {
        [EnumMember(Value = "CELLULAR_TWO_G_STATE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "CELLULAR_TWO_G_USER_CHOICE")]
        CellularTwoGUserChoice,
        [EnumMember(Value = "CELLULAR_TWO_G_DISABLED")]
        CellularTwoGDisabled,
    }
}
