using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Lifecycle state of a device as reported by the service.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DeviceState
    {
        /// <summary>
        /// First member, so an unset state is written as this code.
        /// </summary>
        [EnumMember(Value = "DEVICE_STATE_UNSPECIFIED")]
        Unspecified, // Unspecified.
        [EnumMember(Value = "ACTIVE")]
        Active, // The device is active.
        [EnumMember(Value = "DISABLED")]
        Disabled, // The device is inactive. Access to Google services (including cloud DPC) is disabled. The device will not have a device policy applied.
        /// <summary>
        /// Transient: the device soon disappears from the API, so lookups after this state may find
        /// nothing.
        /// </summary>
        [EnumMember(Value = "DELETED")]
        Deleted, // The device is deleted. This is a transient state; the device will soon no longer be visible via the API.
        /// <summary>
        /// Newly enrolled devices start here before ACTIVE, so this is not an error.
        /// </summary>
        [EnumMember(Value = "PROVISIONING")]
        Provisioning, // The device is being provisioned. Newly enrolled devices begin in a provisioning state and should like transition into ACTIVE.
        [EnumMember(Value = "LOST")]
        Lost, // The device is lost.
    }
}
