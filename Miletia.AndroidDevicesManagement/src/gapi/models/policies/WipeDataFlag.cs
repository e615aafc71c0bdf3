/*
 * Names wipe data options, serialized through StringEnumConverter. The type has no Flags attribute
 * and its values run 0 to 3, so 1 | 2 gives 3, which is WipeEsims.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WipeDataFlag
    {
        [EnumMember(Value = "WIPE_DATA_FLAG_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "PRESERVE_RESET_PROTECTION_DATA")]
        PreserveResetProtectionData,
        [EnumMember(Value = "WIPE_EXTERNAL_STORAGE")]
        WipeExternalStorage,
        [EnumMember(Value = "WIPE_ESIMS")]
        WipeEsims
    }
}
