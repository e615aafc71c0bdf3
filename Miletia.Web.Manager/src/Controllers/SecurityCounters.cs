/*
 * Four integer counters that Newtonsoft.Json reads and writes under the keys given in their
 * attributes.
 */
using Newtonsoft.Json;

namespace Miletia.Web.Manager.Controllers
{
    [JsonObject]
    internal class SecurityCounters
    {
        [JsonProperty("good")]
        public int GoodCounters { get; set; }

        [JsonProperty("poor")]
        public int PoorCounters { get; set; }

        /// <summary>
        /// Hyphenated keys cannot be C# identifiers, so the attribute supplies the name.
        /// </summary>
        [JsonProperty("not-monitored")]
        public int NotMonitoredCounters { get; set; }

        [JsonProperty("unknown")]
        public int UnknownCounters { get; set; }
    }
}
