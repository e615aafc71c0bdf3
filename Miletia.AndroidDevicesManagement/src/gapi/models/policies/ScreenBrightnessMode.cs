/*
 * Picks user-chosen, automatic or fixed screen brightness, converted by StringEnumConverter to the
 * BRIGHTNESS_ strings. Only Unspecified uses the longer SCREEN_BRIGHTNESS_MODE_ prefix.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ScreenBrightnessMode
    {
        [EnumMember(Value = "SCREEN_BRIGHTNESS_MODE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "BRIGHTNESS_USER_CHOICE")]
        BrightnessUserChoice,
        [EnumMember(Value = "BRIGHTNESS_AUTOMATIC")]
        BrightnessAutomatic,
        [EnumMember(Value = "BRIGHTNESS_FIXED")]
        BrightnessFixed
    }
}
