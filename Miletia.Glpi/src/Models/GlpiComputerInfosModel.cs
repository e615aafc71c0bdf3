using Newtonsoft.Json;

namespace Miletia.Glpi.Models
{
    /// <summary>
    /// A computer as the service lists it and as it is sent in a GlpiComputerModel envelope;
    /// "provconnect" holds the agent identifier used by the external link.
    /// </summary>
    public class GlpiComputerInfosModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("provconnect")]
        public string Provconnect { get; set; }
    }
}
