/*
 * Controls installs of untrusted apps: none, personal profile only, or device wide.
 * StringEnumConverter writes the EnumMember strings and throws on any other string when reading.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UntrustedAppsPolicy
    {
        [EnumMember(Value = "UNTRUSTED_APPS_POLICY_UNSPECIFIED")]
        Unspecified,
        [EnumMember(Value = "DISALLOW_INSTALL")]
        DisallowInstall,
        [EnumMember(Value = "ALLOW_INSTALL_IN_PERSONAL_PROFILE_ONLY")]
        AllowInstallInPersonalProfileOnly,
        [EnumMember(Value = "ALLOW_INSTALL_DEVICE_WIDE")]
        AllowInstallDeviceWide
    }
}
