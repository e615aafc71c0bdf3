using Newtonsoft.Json;
using System.Collections.Generic;

namespace Miletia.AndroidDevicesManagement.gapi.models.applications
{
    /// <summary>
    /// A setting an administrator can preconfigure for the app. Type decides the shape of
    /// DefaultValue: it is null for BUNDLE_ARRAY, and Entries is used only for choice types. Key is
    /// what goes into the configuration.
    /// </summary>
    [System.Serializable]
    public class ManagedProperty
    {
        /// <summary>
        /// The unique key that identifies the property.
        /// </summary>
        [JsonProperty(PropertyName = "key")]
        public string Key { get; set; }

        /// <summary>
        /// The type of the property.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        /// <summary>
        /// The default value of the property. BUNDLE_ARRAY properties don't have a default
        /// value, and the default value is set to null.
        /// </summary>
        [JsonProperty(PropertyName = "defaultValue")]
        public object DefaultValue { get; set; }

        /// <summary>
        /// For CHOICE or MULTISELECT properties, the list of possible entries.
        /// </summary>
        [JsonProperty(PropertyName = "entries")]
        public List<ManagedPropertyEntry> Entries { get; set; }

        /// <summary>
        /// A longer description of the property, providing more detail of what it affects.
        /// Localized.
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        /// <summary>
        /// The name of the property. Localized.
        /// </summary>
        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }
    }
}
