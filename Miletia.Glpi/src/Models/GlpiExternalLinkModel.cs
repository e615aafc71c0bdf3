/*
 * Holds one external link's name, data, target and window setting under lowercase JSON keys.
 */
using Newtonsoft.Json;

namespace Miletia.Glpi.Models
{
    public class GlpiExternalLinkModel
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Plain int, not bool, so JSON writes a number here, and a missing key leaves it 0.
        /// </summary>
        [JsonProperty("is_recursive")]
        public int IsRecursive { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("link")]
        public string Link { get; set; }

        [JsonProperty("open_window")]
        public int OpenWindow { get; set; }
    }
}
