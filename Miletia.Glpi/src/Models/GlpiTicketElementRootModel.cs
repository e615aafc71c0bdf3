/*
 * Wraps a ticket-item pairing under an "input" key for JSON.
 */
using Newtonsoft.Json;

namespace Miletia.Glpi.Models
{
    public class GlpiTicketElementRootModel
    {
        [JsonProperty("input")]
        public GlpiTicketElementModel Input { get; set; }
    }
}
