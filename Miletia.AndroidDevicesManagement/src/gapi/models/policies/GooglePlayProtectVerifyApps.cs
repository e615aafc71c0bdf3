using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Converts the app verification setting between JSON strings and enum members; Enforced is
    /// written as VERIFY_APPS_ENFORCED.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum GooglePlayProtectVerifyApps
    {
        [EnumMember(Value = "GOOGLE_PLAY_PROTECT_VERIFY_APPS_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "VERIFY_APPS_ENFORCED")]
        Enforced,
        [EnumMember(Value = "VERIFY_APPS_USER_CHOICE")]
        UserChoice,
    }
}
