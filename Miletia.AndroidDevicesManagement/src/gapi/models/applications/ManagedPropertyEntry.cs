using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.applications
{
    /// <summary>
    /// One allowed choice. Store Value in the configuration, because Name is localized display
    /// text.
    /// </summary>
    [System.Serializable]
    public class ManagedPropertyEntry
    {
        /// <summary>
        /// The human-readable name of the value. Localized.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The machine-readable value of the entry, which should be used in the configuration.
        /// Not localized.
        /// </summary>
        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }
    }
}
