/*
 * Serializes the MTE policy choice as its EnumMember string through StringEnumConverter. The C#
 * names keep the Mte prefix, while the zero default maps to MTE_POLICY_UNSPECIFIED.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MtePolicy
    {
        [EnumMember(Value = "MTE_POLICY_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "MTE_USER_CHOICE")]
        MteUserChoice,
        [EnumMember(Value = "MTE_ENFORCED")]
        MteEnforced,
        [EnumMember(Value = "MTE_DISABLED")]
        MteDisabled
    }
}
