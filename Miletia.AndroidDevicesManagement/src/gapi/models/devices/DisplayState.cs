using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Power state of a display.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DisplayState
    {
        /// <summary>
        /// Default value when the display state is not reported.
        /// </summary>
        [EnumMember(Value = "DISPLAY_STATE_UNSPECIFIED")]
        Unspecified, // Unspecified
        [EnumMember(Value = "OFF")]
        Off, // Off
        [EnumMember(Value = "ON")]
        On, // On
        /// <summary>
        /// This and SUSPENDED are low-power states, not off.
        /// </summary>
        [EnumMember(Value = "DOZE")]
        Doze, // Low-power state for ambient display.
        [EnumMember(Value = "SUSPENDED")]
        Suspended, // Low-power state with suspended workload.
    }
}
