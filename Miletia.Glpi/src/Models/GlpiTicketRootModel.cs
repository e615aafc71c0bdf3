/*
 * Wraps a ticket under an "input" key in the serialized JSON.
 */
using Newtonsoft.Json;

namespace Miletia.Glpi.Models
{
    public class GlpiTicketRootModel
    {
        [JsonProperty("input")]
        public GlpiTicketModel Input { get; set; }
    }
}
