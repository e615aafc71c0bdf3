using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Miletia.AndroidDevicesManagement.gapi.models.subscriptions
{
    /// A subscription resource.
    [Serializable]
    public class Subscription
    {
        /// The name of the subscription
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// The name of the topic from which this subscription is receiving messages.
        [JsonProperty(PropertyName = "topic")]
        public string Topic { get; set; }

        /// If push delivery is used with this subscription, this field is used to
        /// configure it. An empty pushConfig signifies that the subscriber will pull and ack
        /// messages using API methods.
        [JsonProperty(PropertyName = "pushConfig")]
        public PushConfig PushConfig { get; set; }

        /// Optional. If delivery to BigQuery is used with this subscription, this field is
        /// used to configure it.
        [JsonProperty(PropertyName = "bigqueryConfig")]
        public BigQueryConfig BigQueryConfig { get; set; }

        /// Optional. This value is the maximum time after a subscriber receives a message
        /// before the subscriber should acknowledge the message. After message delivery but
        /// before the ack deadline expires and before the message is acknowledged, it is an
        /// outstanding message and will not be delivered again during that time (on a best-
        /// effort basis).
        /// For pull subscriptions, this value is used as the initial value for the ack
        /// deadline. To override this value for a given message, call
        /// subscriptions.modifyAckDeadline with the corresponding ackId if using pull. The
        /// minimum custom deadline you can specify is 10 seconds. The maximum custom deadline
        /// you can specify is 600 seconds (10 minutes). If this parameter is 0, a default value
        /// of 10 seconds is used.
        /// For push delivery, this value is also used to set the request timeout for the call
        /// to the push endpoint.
        /// If the subscriber never acknowledges the message, the Pub/Sub system will eventually
        /// redeliver the message.
        [JsonProperty(PropertyName = "ackDeadlineSeconds")]
        public int AckDeadlineSeconds { get; set; }

        /// Optional. Indicates whether to retain acknowledged messages. If true, then
        /// messages are not expunged from the subscription's backlog, even if they are
        /// acknowledged, until they fall out of the messageRetentionDuration window. This must
        /// be true if you would like to Seek to a timestamp.
        [JsonProperty(PropertyName = "retainAckedMessages")]
        public bool RetainAckedMessages { get; set; }

        /// Optional. How long to retain unacknowledged messages in the subscription's backlog,
        /// from the moment a message is published.
        /// If retainAckedMessages is true, then this also configures the retention of
        /// acknowledged messages, and thus configures how far back in time a subscriptions.seek
        /// can be done. Defaults to 7 days. Cannot be more than 31 days or less than 10
        /// minutes.
        /// A duration in seconds with up to nine fractional digits, ending with 's'. Example:
        /// "3.5s".
        [JsonProperty(PropertyName = "messageRetentionDuration")]
        [JsonConverter(typeof(DurationConverter))]
        public TimeSpan? MessageRetentionDuration { get; set; }

        /// See Creating and managing labels.
        [JsonProperty(PropertyName = "labels")]
        public IDictionary<string, string> Labels { get; set; }

        /// Optional. Immutable. If true, Pub/Sub guarantees that for each unique
        /// orderingKey publishers will publish messages to this topic, subscribers will receive
        /// them carrying the same ordering key in the same order in which they were published.
        [JsonProperty(PropertyName = "enableMessageOrdering")]
        public bool EnableMessageOrdering { get; set; }

        /// A policy that specifies the conditions for this subscription's expiration. A
        /// subscription is considered active as long as any connected subscriber is successfully
        /// consuming messages from the subscription or is issuing operations on the
        /// subscription. If expirationPolicy is not set, a default policy with ttl of 31 days
        /// will be used. The minimum allowed value for expirationPolicy.ttl is 1 day.
        [JsonProperty(PropertyName = "expirationPolicy")]
        public ExpirationPolicy ExpirationPolicy { get; set; }

        /// Optional. The value of this field must be between 1 and 256, inclusive. If field is
        /// empty, the field is equivalent to a MatchesPrefix("") function. The syntax is: expr
        /// = {restr} | {expr} `"OR" {expr} restr = {function} | "-" {function} function =
        /// {field} {operator} {argument} operator = "MatchesPrefix" | "HasPrefix" "MatchesPrefix"
        /// matches the value of the field using the argument as a prefix. "HasPrefix" is
        /// equivalent to "MatchesPrefix" "HasPrefix" requires the argument to be string literal.
        /// field = "attributes" {subfield} subfield = "." {string} | "[" {string} "]" string =
        /// [A-Za-z0-9-]+ argument = valid double-quoted string with '\\' and " escaped Use "."
        /// to separate multiple subfields. Use brackets to specify multiple subfields, and
        /// escape "." and "]" as "\." and "\]". By default, unspecified attributes are
        /// coalesced to the empty string. Specify use_exact_match to take the exact attribute
        /// value. Example: attributes.a.b.c = "1"
        [JsonProperty(PropertyName = "filter")]
        public string Filter { get; set; }

        /// A policy that specifies the conditions for dead lettering messages in this
        /// subscription. If deadLetterPolicy is not set, dead lettering is disabled. The Pub/Sub
        /// service account associated with this subscriptions's parent project (i.e.,
        /// service-{project_number}@gcp-sa-pubsub.iam.gserviceaccount.com) must have permission
        /// to Acknowledge() messages on this subscription.
        [JsonProperty(PropertyName = "deadLetterPolicy")]
        public DeadLetterPolicy DeadLetterPolicy { get; set; }

        /// A policy that specifies how Pub/Sub retries message delivery for this subscription.
        /// When the subscription is attached to a topic that does not retain messages, if a
        /// message is not acknowledged then it will be lost. Unacknowledged messages are not
        /// retried for sure if message publish time is outside message retention duration of the
        /// topic and if the topic does not retain acknowledged messages. Although Pub/Sub
        /// provides the best effort to retry (for example, by storing the messages for a short
        /// amount of time), it does not guarantee that dead lettering will eventually happen.
        [JsonProperty(PropertyName = "retryPolicy")]
        public RetryPolicy RetryPolicy { get; set; }

        /// Optional. Indicates whether the subscription is detached from its topic. Detached
        /// subscriptions don't receive messages from their topic and don't retain any backlog.
        /// Pull and StreamingPull requests will return FAILED_PRECONDITION. If the subscription
        /// is a push subscription, pushes to the endpoint will not be made.
        [JsonProperty(PropertyName = "detached")]
        public bool Detached { get; set; }

        /// Optional. If true, Pub/Sub provides the following guarantees for the delivery of a
        /// message with a given value of message_id on this subscriptions: The message sent to a
        /// subscriber is guaranteed not to be resent before the message's acknowledgement
        /// deadline expires. An acknowledged message will not be resent to a subscriber. Note
        /// that subscribers may still receive multiple copies of a message when
        /// enable_exactly_once_delivery is true if the message was published multiple times by a
        /// publisher client. These copies are considered distinct by Pub/Sub and have distinct
        /// message_ids.
        [JsonProperty(PropertyName = "enableExactlyOnceDelivery")]
        public bool EnableExactlyOnceDelivery { get; set; }

        /// Optional. Indicates the minimum duration for which acknowledged messages are retained
        /// by the Pub/Sub system. If set, this overrides the retention configured for the topic
        /// that this subscription is attached to (while creating or updating a subscription).
        /// With this field, subscription message retention will not be dependent on the
        /// underlying topic. Can be set only when retainAckedMessages is set to true. The
        /// default is 7 days when topicMessageRetentionDuration is set but not
        /// messageRetentionDuration. The maximum value is 31 days.
        /// Depending on the duration specified, storage conversion might be applied.  Refer to
        /// https://cloud.google.com/pubsub/pricing?hl=en#publish_delivery_vs._message_storage_c
        /// for more details.
        [JsonProperty(PropertyName = "topicMessageRetentionDuration")]
        [JsonConverter(typeof(DurationConverter))]
        public TimeSpan? TopicMessageRetentionDuration { get; set; }

        /// Output only. An output-only field indicating whether or not the subscription can
        /// receive messages.
        [JsonProperty(PropertyName = "state")]
        public SubscriptionState State { get; set; }
    }
}
