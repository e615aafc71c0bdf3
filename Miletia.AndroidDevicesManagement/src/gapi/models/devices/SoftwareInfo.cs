using System;
using Google.Apis.Json;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Software versions reported by the device. Version values such as AndroidVersion,
    /// SecurityPatchLevel and BootloaderVersion are strings that the service formats, so compare
    /// them as text, not as numbers. AndroidDevicePolicyVersionCode is numeric. AndroidBuildTime is
    /// a non-nullable DateTime, so a missing value reads as DateTime.MinValue. SystemUpdateInfo may
    /// be null when the device does not report it.
    /// </summary>
    [Serializable]
    public class SoftwareInfo
    {
        /// <summary>
        /// Output only. The Android version on the device. E.g 6.0.1
        /// </summary>
        [JsonProperty(PropertyName = "androidVersion")]
        public string AndroidVersion { get; set; }

        /// <summary>
        /// Output only. The version code of the Android Device Policy app on the device. This
        /// has numeric value such as 90099600. This information is updated whenever the Android
        /// Device Policy Management App is updated.
        /// </summary>
        [JsonProperty(PropertyName = "androidDevicePolicyVersionCode")]
        public int AndroidDevicePolicyVersionCode { get; set; }

        /// <summary>
        /// Output only. The user friendly version name of the Android Device Policy app currently
        /// installed on the device. For example, 9.60996e+07 (MNC-632178064) (universal)
        /// </summary>
        [JsonProperty(PropertyName = "androidDevicePolicyVersionName")]
        public string AndroidDevicePolicyVersionName { get; set; }

        /// <summary>
        /// Output only. Build number of the device.
        /// </summary>
        [JsonProperty(PropertyName = "androidBuildNumber")]
        public string AndroidBuildNumber { get; set; }

        /// <summary>
        /// Output only. Kernel version of the device.
        /// </summary>
        [JsonProperty(PropertyName = "deviceKernelVersion")]
        public string DeviceKernelVersion { get; set; }

        /// <summary>
        /// Output only. Bootloader version of the device. For example, 3.B.16.8114.171.112.
        /// </summary>
        [JsonProperty(PropertyName = "bootloaderVersion")]
        public string BootloaderVersion { get; set; }

        /// <summary>
        /// Output only. The build timestamp.
        /// </summary>
        [JsonProperty(PropertyName = "androidBuildTime")]
        [JsonConverter(typeof(RFC3339DateTimeConverter))]
        public DateTime AndroidBuildTime { get; set; }

        /// <summary>
        /// Output only. The security patch level. For example, 2016-05-01.
        /// </summary>
        [JsonProperty(PropertyName = "securityPatchLevel")]
        public string SecurityPatchLevel { get; set; }

        /// <summary>
        /// Output only. Contains the code for the preferred language on the device. This is
        /// a two-letter lowercase ISO language code such as "en".
        /// </summary>
        [JsonProperty(PropertyName = "primaryLanguageCode")]
        public string PrimaryLanguageCode { get; set; }

        /// <summary>
        /// Output only. Build signature of the device. This signature is utilized when applying
        /// Remote Differential Updates.
        /// </summary>
        [JsonProperty(PropertyName = "deviceBuildSignature")]
        public string DeviceBuildSignature { get; set; }

        /// <summary>
        /// Output only. Information about currently applied system update for the device.
        /// </summary>
        [JsonProperty(PropertyName = "systemUpdateInfo")]
        public SystemUpdateInfo SystemUpdateInfo { get; set; }
    }
}
