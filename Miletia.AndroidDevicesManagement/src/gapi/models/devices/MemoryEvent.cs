using System;
using Google.Apis.Json;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// A storage or memory event. ByteCount means free bytes for most event types but total
    /// capacity for external storage detection, so check EventType before reading it.
    /// </summary>
    [Serializable]
    public class MemoryEvent
    {
        /// <summary>
        /// Output only. Event type.
        /// </summary>
        [JsonProperty(PropertyName = "eventType")]
        public MemoryEventType EventType { get; set; }

        /// <summary>
        /// 	Output only. The creation time of the event.
        /// </summary>
        [JsonProperty(PropertyName = "createTime")]
        [JsonConverter(typeof(RFC3339DateTimeConverter))]
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// Output only. The number of free bytes in the medium, or for EXTERNAL_STORAGE_DETECTED,
        /// the total capacity in bytes of the storage medium.
        /// </summary>
        [JsonProperty(PropertyName = "byteCount")]
        public long ByteCount { get; set; }
    }
}
