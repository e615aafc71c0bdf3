/*
 * Three integer counters that Newtonsoft.Json reads and writes under the keys low, normal and
 * high.
 */
using Newtonsoft.Json;

namespace Miletia.Web.Manager.Controllers
{
    [JsonObject]
    internal class LevelCounters
    {
        [JsonProperty("low")]
        public int LowCounters { get; set; }

        [JsonProperty("normal")]
        public int NormalCounters { get; set; }

        [JsonProperty("high")]
        public int HighCounters { get; set; }
    }
}
