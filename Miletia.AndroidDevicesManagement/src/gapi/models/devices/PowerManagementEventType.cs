using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Kind of power or boot event reported by the device.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PowerManagementEventType
    {
        /// <summary>
        /// Default value for a missing event type.
        /// </summary>
        [EnumMember(Value = "POWER_MANAGEMENT_EVENT_TYPE_UNSPECIFIED")]
        Unspecified, // Unspecified eventType.
        /// <summary>
        /// Only this event is a battery level sample; the others are state changes.
        /// </summary>
        [EnumMember(Value = "BATTERY_LEVEL_COLLECTED")]
        BatteryLevelCollected, // Battery level data collection event.
        [EnumMember(Value = "POWER_CONNECTED")]
        PowerConnected, // Power connected event.
        [EnumMember(Value = "POWER_DISCONNECTED")]
        PowerDisconnected, // Power disconnected event.
        [EnumMember(Value = "BATTERY_LOW")]
        BatteryLow, // Battery low event.
        [EnumMember(Value = "BATTERY_OKAY")]
        BatteryOkay, // Battery okay event.
        /// <summary>
        /// Boot and shutdown events are in this power list, not in a separate list.
        /// </summary>
        [EnumMember(Value = "BOOT_COMPLETED")]
        BootCompleted, // Boot completed event.
        [EnumMember(Value = "SHUTDOWN")]
        Shutdown, // Shutdown event.
    }
}
