/*
 * Autocomplete entry serialized by Json.NET as "value" holding ServiceName and "label" holding
 * DisplayName.
 */
using Newtonsoft.Json;

namespace Miletia.Manager.Common.Models.Autocomplete
{
    public class AutoCompleteServiceItem : IAutoCompleteItem
    {
        [JsonProperty(PropertyName = "value")]
        public string ServiceName { get; set; }

        [JsonProperty(PropertyName = "label")]
        public string DisplayName { get; set; }
    }
}
