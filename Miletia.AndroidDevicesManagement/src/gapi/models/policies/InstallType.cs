using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Lists app install types as enum members that StringEnumConverter writes and reads as their
    /// EnumMember strings, such as FORCE_INSTALLED for ForceInstalled.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum InstallType
    {
        [EnumMember(Value = "INSTALL_TYPE_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "PREINSTALLED")]
        Preinstalled,
        [EnumMember(Value = "FORCE_INSTALLED")]
        ForceInstalled,
        [EnumMember(Value = "BLOCKED")]
        Blocked,
        [EnumMember(Value = "AVAILABLE")]
        Available,
        [EnumMember(Value = "REQUIRED_FOR_SETUP")]
        RequiredForSetup,
        /// <summary>
        /// Kiosk is the last member with integer value 6, and adding a member before it would
        /// change that value.
        /// </summary>
        [EnumMember(Value = "KIOSK")]
        Kiosk,
    }
}
