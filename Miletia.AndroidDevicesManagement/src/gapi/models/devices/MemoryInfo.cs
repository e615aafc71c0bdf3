using System;
using Google.Apis.Json;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Device memory totals in bytes, held as long because values can exceed the int range. They
    /// are refreshed only periodically, so they may be stale.
    /// </summary>
    [Serializable]
    public class MemoryInfo
    {
        /// <summary>
        /// Output only. Total RAM on device in bytes.This information is collected every 6
        /// hours.
        /// </summary>
        [JsonProperty(PropertyName = "totalRam")]
        public long TotalRam { get; set; }

        /// <summary>
        /// Output only. Total internal storage on device in bytes. This information is collected
        /// every 6 hours.
        /// </summary>
        [JsonProperty(PropertyName = "totalInternalStorage")]
        public long TotalInternalStorage { get; set; }
    }
}
