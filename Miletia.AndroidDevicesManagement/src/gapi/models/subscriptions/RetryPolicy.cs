using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.subscriptions
{
    /// The policy that defines how Pub/Sub retries message delivery to this subscription.
    [Serializable]
    public class RetryPolicy
    {
        /// The minimum delay between consecutive deliveries of a given message.
        /// Optional. Value should be between 0 and 600 seconds. Defaults to 10 seconds.
        [JsonProperty(PropertyName = "minimumBackoff")]
        [JsonConverter(typeof(DurationConverter))]
        public TimeSpan? MinimumBackoff { get; set; }
        /// The maximum delay between consecutive deliveries of a given message.
        /// Optional. Value should be between 0 and 600 seconds. Defaults to 600 seconds.
        [JsonProperty(PropertyName = "maximumBackoff")]
        [JsonConverter(typeof(DurationConverter))]
        public TimeSpan? MaximumBackoff { get; set; }
    }
}
