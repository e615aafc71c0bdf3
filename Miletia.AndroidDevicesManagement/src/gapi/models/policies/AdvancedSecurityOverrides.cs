using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Advanced security settings.In most cases, setting these is not needed and may
    /// weaken the overall security of the device.
    /// </summary>
    [System.Serializable]
    public class AdvancedSecurityOverrides
    {
        /// <summary>Controls whether untrusted app installs are allowed.</summary>
        [JsonProperty(PropertyName = "untrustedAppsPolicy")]
        public UntrustedAppsPolicy UntrustedAppsPolicy { get; set; }

        /// <summary>
        /// Whether Google Play Protect verification is enforced by user or by default by Android.
        /// </summary>
        [JsonProperty(PropertyName = "googlePlayProtectVerifyApps")]
        public GooglePlayProtectVerifyApps GooglePlayProtectVerifyApps { get; set; }

        /// <summary>Whether developer settings are enabled on device.</summary>
        [JsonProperty(PropertyName = "developerSettings")]
        public DeveloperSettings DeveloperSettings { get; set; }

        /// <summary>
        /// controls Common Criteria Mode: security hardenings required to pass IEEE 2600 certification.
        /// More details: https://support.google.com/work/android/answer/10148572
        /// </summary>
        [JsonProperty(PropertyName = "commonCriteriaMode")]
        public CommonCriteriaMode CommonCriteriaMode { get; set; }

        /// <summary>
        /// Personal apps that can read work profile notifications using notification
        /// listener service.
        /// 
        /// This is an allowlist and only apps that are allowlisted can read work
        /// profile notifications.
        /// 
        /// An empty list means no personal app can read work profile notifications.
        /// </summary>
        [JsonProperty(PropertyName = "personalAppsThatCanReadWorkNotifications")]
        public string[] PersonalAppsThatCanReadWorkNotifications { get; set; }

        /// <summary>
        /// Controls the use of the Memory Tagging Extension (MTE) on the device. MTE is a memory
        /// safety feature that can be used to detect and mitigate memory corruption vulnerabilities.
        /// </summary>
        [JsonProperty(PropertyName = "mtePolicy")]
        public MtePolicy MtePolicy { get; set; }

        /// <summary>
        /// Controls content protection on the device.
        /// </summary>
        [JsonProperty(PropertyName = "contentProtectionPolicy")]
        public ContentProtectionPolicy ContentProtectionPolicy { get; set; }
    }
}
