/*
 * Nine per-state task counters that Newtonsoft.Json maps to the lowercase, sometimes hyphenated
 * keys in their attributes. Renaming a property leaves the JSON unchanged, but editing an
 * attribute string changes the wire format.
 */
using Newtonsoft.Json;

namespace Miletia.Web.Manager.Controllers
{
    [JsonObject]
    internal class TaskStateCounters
    {
        /// <summary>
        /// A key absent from incoming JSON leaves its counter at the int default of zero.
        /// </summary>
        [JsonProperty("published")]
        public int PublishedCounter { get; set; }

        [JsonProperty("failed")]
        public int FailedCounter { get; set; }

        [JsonProperty("scheduled")]
        public int ScheduledCounter { get; set; }

        [JsonProperty("processing")]
        public int ProcessingCounter { get; set; }

        [JsonProperty("completed")]
        public int CompletedCounter { get; set; }

        [JsonProperty("stopped")]
        public int StoppedCounter { get; set; }

        [JsonProperty("not-persisted")]
        public int NotPersistedCounter { get; set; }

        [JsonProperty("partial-failed")]
        public int PartialFailedCounter { get; set; }

        [JsonProperty("obsolete")]
        public int ObsoleteCounter { get; set; }
    }
}
