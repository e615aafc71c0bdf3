/*
 * Pairs a link, referenced only by its numeric id, with an item type name for JSON.
 */
using Newtonsoft.Json;

namespace Miletia.Glpi.Models
{
    public class GlpiExternalLinkTypeModel
    {
        [JsonProperty("links_id")]
        public int LinksId { get; set; }

        [JsonProperty("itemtype")]
        public string ItemType { get; set; }
    }
}
