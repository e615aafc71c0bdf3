/*
 * Converts the scope of a block, work profile or whole device, between JSON strings and enum
 * members.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum BlockScope
    {
        [EnumMember(Value = "BLOCK_SCOPE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "BLOCK_SCOPE_WORK_PROFILE")]
        WorkProfile,
        [EnumMember(Value = "BLOCK_SCOPE_DEVICE")]
        Device,
    }
}
