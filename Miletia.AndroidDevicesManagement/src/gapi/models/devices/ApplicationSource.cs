using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Tells a preinstalled system app apart from an app that came from the Play Store.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ApplicationSource
    {
        /// <summary>
        /// Default value; a report without a source reads as this code.
        /// </summary>
        [EnumMember(Value = "APPLICATION_SOURCE_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "SYSTEM_APP_FACTORY_VERSION")]
        SystemAppFactoryVersion, // System app with no user updates.
        [EnumMember(Value = "SYSTEM_APP_UPDATED_VERSION")]
        SystemAppUpdatedVersion, // System app with user updates.
        [EnumMember(Value = "INSTALLED_FROM_PLAY_STORE")]
        InstalledFromPlayStore, // Installed from Play Store.
    }
}
