using System;
using Google.Apis.Json;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// A power event. BatteryLevel is a percentage only for battery level events. For other types
    /// it stays 0, which must not be read as an empty battery.
    /// </summary>
    [Serializable]
    public class PowerManagementEvent
    {
        /// <summary>
        /// Output only. Event type.
        /// </summary>
        [JsonProperty(PropertyName = "eventType")]
        public PowerManagementEventType EventType { get; set; }

        /// <summary>
        /// Output only. The creation time of the event.
        /// </summary>
        [JsonProperty(PropertyName = "createTime")]
        [JsonConverter(typeof(RFC3339DateTimeConverter))]
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// Output only. For BATTERY_LEVEL_COLLECTED events, the battery level as a percentage.
        /// </summary>
        [JsonProperty(PropertyName = "batteryLevel")]
        public double BatteryLevel { get; set; }
    }
}
