/*
 * Converts the Play Store mode to WHITELIST or BLACKLIST through StringEnumConverter. It is a
 * separate type from PersonalPlayStoreMode, even though both use BLACKLIST.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PlayStoreMode
    {
        [EnumMember(Value = "PLAY_STORE_MODE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "WHITELIST")]
        Whitelist,
        [EnumMember(Value = "BLACKLIST")]
        Blacklist
    }
}
