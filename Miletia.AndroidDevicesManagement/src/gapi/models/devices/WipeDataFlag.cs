using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Options for a wipe; this enum has no [Flags], so a value is written as a single code.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WipeDataFlag
    {
        /// <summary>
        /// Zero is the default, so a wipe with no option set is sent as this code.
        /// </summary>
        [EnumMember(Value = "WIPE_DATA_FLAG_UNSPECIFIED")]
        Unspecified = 0, // Unspecified. Defaults to doing nothing.
        /// <summary>
        /// Values 1 and 2 are fixed explicitly, so reordering the members does not change them.
        /// </summary>
        [EnumMember(Value = "PRESERVE_RESET_PROTECTION_DATA")]
        PreserveResetProtectionData = 1, // Preserve factory reset protection data.
        [EnumMember(Value = "WIPE_EXTERNAL_STORAGE")]
        WipeExternalStorage = 2, // Also securely erase the device's external storage, such as SD cards.
    }
}
