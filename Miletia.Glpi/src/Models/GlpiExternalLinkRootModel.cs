/*
 * Wraps an external link under an "input" key in the serialized JSON.
 */
using Newtonsoft.Json;

namespace Miletia.Glpi.Models
{
    public class GlpiExternalLinkRootModel
    {
        [JsonProperty("input")]
        public GlpiExternalLinkModel Input { get; set; }
    }
}
