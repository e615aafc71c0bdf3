using Google.Apis.Json;
using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.pubsub
{
    /// A message that is published by publishers and consumed by subscribers. The message
    /// must contain either a non-empty data field or at least one attribute. Note that
    /// client libraries represent this object differently depending on the language. See
    /// the corresponding [client library
    /// documentation](/pubsub/docs/reference/libraries) for more information. See
    /// [quotas and limits]
    /// (https://cloud.google.com/pubsub/docs/quotas) for more information about message
    /// limits.
    [Serializable]
    public class PubSubMessage
    {
        /// The message data field. If this field is empty, the message must contain at least
        /// one attribute.
        [JsonProperty(PropertyName = "data")]
        public string Data { get; set; }

        /// Optional attributes for this message.
        [JsonProperty(PropertyName = "attributes")]
        [JsonConverter(typeof(MapConverter<string>))]
        public Map<string> Attributes { get; set; }

        /// ID of this message, assigned by the server when the message is published.
        /// Guaranteed to be unique within the topic. This value may be read by a subscriber
        /// that receives a PubsubMessage via a Pull call or a push delivery. It must not be
        /// populated by the publisher in a Publish call.
        [JsonProperty(PropertyName = "messageId")]
        public string MessageId { get; set; }

        /// The time at which the message was published, populated by the server when it
        /// receives the Publish call. It must not be populated by the publisher in a Publish
        /// call.
        [JsonProperty(PropertyName = "publishTime")]
        [JsonConverter(typeof(Google.Apis.Json.RFC3339DateTimeConverter))]
        public DateTime PublishTime { get; set; }

        /// Identifies related messages for which publish order should be respected. If a
        /// Subscription has enable_message_ordering set to true, messages published with
        /// the same non-empty ordering_key value will be delivered to subscribers in the
        /// order in which they are received by the Pub/Sub system. All PubsubMessages must
        /// either use ordering_key or leave it empty. Not supported by all client
        /// libraries.
        [JsonProperty(PropertyName = "orderingKey")]
        public string OrderingKey { get; set; }
    }
}
