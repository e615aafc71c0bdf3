/*
 * Enables or disables system navigation, or keeps only the home button. StringEnumConverter
 * serializes the values as the EnumMember strings, with SYSTEM_NAVIGATION_UNSPECIFIED for zero.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SystemNavigation
    {
        [EnumMember(Value = "SYSTEM_NAVIGATION_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "NAVIGATION_ENABLED")]
        Enabled,
        [EnumMember(Value = "NAVIGATION_DISABLED")]
        Disabled,
        [EnumMember(Value = "HOME_BUTTON_ONLY")]
        HomeButtonOnly
    }
}
