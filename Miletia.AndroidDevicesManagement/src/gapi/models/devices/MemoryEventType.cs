using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// Kind of memory event; the measured kinds come with a value.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MemoryEventType
    {
        /// <summary>
        /// First member and default, though the service never sends it.
        /// </summary>
        [EnumMember(Value = "MEMORY_EVENT_TYPE_UNSPECIFIED")]
        Unspecified, // This value is not used.
        /// <summary>
        /// This and the other measured events describe available space, not total space.
        /// </summary>
        [EnumMember(Value = "RAM_MEASURED")]
        RamMeasured, // The supplied measurement value of available device RAM.
        [EnumMember(Value = "INTERNAL_STORAGE_MEASURED")]
        InternalStorageMeasured, // The supplied measurement value of available device internal storage.
        /// <summary>
        /// Detected and removed events carry presence only, with no measurement.
        /// </summary>
        [EnumMember(Value = "EXTERNAL_STORAGE_DETECTED")]
        ExternalStorageDetected, // External storage is present in the device.
        [EnumMember(Value = "EXTERNAL_STORAGE_REMOVED")]
        ExternalStorageRemoved, // External storage is removed from the device.
        [EnumMember(Value = "EXTERNAL_STORAGE_MEASURED")]
        ExternalStorageMeasured, // The supplied measurement value of available external storage.
    }
}
