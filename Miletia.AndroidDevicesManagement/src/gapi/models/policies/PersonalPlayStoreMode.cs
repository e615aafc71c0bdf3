/*
 * Converts the personal Play Store mode to and from its EnumMember strings through
 * StringEnumConverter.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PersonalPlayStoreMode
    {
        [EnumMember(Value = "PLAY_STORE_MODE_UNSPECIFIED")]
        Unspecified,

        /// <summary>
        /// Marked obsolete, so any reference warns at compile time, but it still reads and writes
        /// BLACKLIST. Removing it would renumber BlockList and AllowList.
        /// </summary>
        [EnumMember(Value = "BLACKLIST")]
        [System.Obsolete]
        Blacklist,

        [EnumMember(Value = "BLOCKLIST")]
        BlockList,

        [EnumMember(Value = "ALLOWLIST")]
        AllowList
    }
}
