using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.applications
{
    /// <summary>
    /// One app version. Order versions by VersionCode, not VersionName, because VersionName is free
    /// text and may repeat.
    /// </summary>
    [System.Serializable]
    public class AppVersion
    {
        /// <summary>
        /// Unique increasing identifier for the app version.
        /// </summary>
        [JsonProperty(PropertyName = "versionCode")]
        public int VersionCode { get; set; }

        /// <summary>
        /// The string used in the Play store by the app developer to identify the version.
        /// The string is not necessarily unique or localized (for example, the string could
        /// be "1.4").
        /// </summary>
        [JsonProperty(PropertyName = "versionName")]
        public string VersionName { get; set; }

        /// <summary>
        /// Release notes for this version.
        /// </summary>
        [JsonProperty(PropertyName = "releaseNotes")]
        public string ReleaseNotes { get; set; }
    }
}
