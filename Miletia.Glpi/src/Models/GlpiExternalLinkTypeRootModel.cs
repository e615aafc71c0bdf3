/*
 * Wraps a link-to-type pairing under an "input" key for JSON.
 */
using Newtonsoft.Json;

namespace Miletia.Glpi.Models
{
    public class GlpiExternalLinkTypeRootModel
    {
        [JsonProperty("input")]
        public GlpiExternalLinkTypeModel Input { get; set; }
    }
}
