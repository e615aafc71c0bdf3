/*
 * Ties one item, named by numeric id plus type name, to a ticket id for JSON serialization.
 */
using Newtonsoft.Json;

namespace Miletia.Glpi.Models
{
    public class GlpiTicketElementModel
    {
        /// <summary>
        /// Read together with Itemtype; the id alone does not say which kind of item.
        /// </summary>
        [JsonProperty("items_id")]
        public int ItemsId { get; set; }

        [JsonProperty("itemtype")]
        public string Itemtype { get; set; }

        [JsonProperty("tickets_id")]
        public int TicketsId { get; set; }
    }
}
