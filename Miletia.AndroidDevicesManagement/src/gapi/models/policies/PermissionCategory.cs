/*
 * Lists the categories a permission can belong to; StringEnumConverter converts them to and from
 * JSON using the EnumMember strings. The 33 members are declared in alphabetical order of those
 * strings, with Others last, and take the values 0 to 32 by position.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PermissionCategory
    {
        /// <summary>
        /// There is no Unspecified member, so default(PermissionCategory) is AccessibilityFeatures,
        /// and a value that is never set serializes as ACCESSIBILITY_FEATURES.
        /// </summary>
        [EnumMember(Value = "ACCESSIBILITY_FEATURES")]
        AccessibilityFeatures,
        [EnumMember(Value = "ACCOUNTS")]
        Accounts,
        [EnumMember(Value = "AFFECTS_BATTERY")]
        AffectsBattery,
        [EnumMember(Value = "APP_INFO")]
        AppInfo,
        [EnumMember(Value = "AUDIO_SETTINGS")]
        AudioSettings,
        [EnumMember(Value = "BLUETOOTH_NETWORK")]
        BluetoothNetwork,
        [EnumMember(Value = "BOOKMARKS")]
        Bookmarks,
        [EnumMember(Value = "CALENDAR")]
        Calendar,
        [EnumMember(Value = "CAMERA")]
        Camera,
        [EnumMember(Value = "CONTACTS")]
        Contacts,
        [EnumMember(Value = "COST_MONEY")]
        CostMoney,
        [EnumMember(Value = "DEVELOPMENT_TOOLS")]
        DevelopmentTools,
        [EnumMember(Value = "DEVICE_ALARMS")]
        DeviceAlarms,
        [EnumMember(Value = "DISPLAY")]
        Display,
        [EnumMember(Value = "HARDWARE_CONTROLS")]
        HardwareControls,
        [EnumMember(Value = "LOCATION")]
        Location,
        [EnumMember(Value = "MESSAGES")]
        Messages,
        [EnumMember(Value = "MICROPHONE")]
        Microphone,
        [EnumMember(Value = "NETWORK")]
        Network,
        [EnumMember(Value = "PERSONAL_INFO")]
        PersonalInfo,
        [EnumMember(Value = "PHONE")]
        Phone,
        /// <summary>
        /// The wire string SCREENLOCK has no underscore, unlike the two-word C# name; SuperUser and
        /// SUPERUSER below differ in the same way.
        /// </summary>
        [EnumMember(Value = "SCREENLOCK")]
        ScreenLock,
        [EnumMember(Value = "SOCIAL_INFO")]
        SocialInfo,
        [EnumMember(Value = "STATUS_BAR")]
        StatusBar,
        [EnumMember(Value = "STORAGE")]
        Storage,
        [EnumMember(Value = "SUPERUSER")]
        SuperUser,
        [EnumMember(Value = "SYNC_SETTINGS")]
        SyncSettings,
        [EnumMember(Value = "SYSTEM_CLOCK")]
        SystemClock,
        [EnumMember(Value = "SYSTEM_TOOLS")]
        SystemTools,
        [EnumMember(Value = "USER_DICTIONARY")]
        UserDictionary,
        [EnumMember(Value = "VOICEMAIL")]
        Voicemail,
        [EnumMember(Value = "WALLPAPER")]
        Wallpaper,
        /// <summary>
        /// Inserting a member before Others would change its number from 32, while its string form
        /// would stay the same.
        /// </summary>
        [EnumMember(Value = "OTHERS")]
        Others
    }
}
