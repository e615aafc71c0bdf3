using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.subscriptions
{
    [Serializable]
    public class DeadLetterPolicy
    {
        /**
         * The name of the topic to which dead letter messages should be published. Format is
         * `projects/{project}/topics/{topic}`.
         *
         * The Cloud Pub/Sub service account associated with the enclosing subscription's parent project (i.e.,
         * service-{project_number}@gcp-sa-pubsub.iam.gserviceaccount.com) must have permission to Publish() to this
         * topic.
         *
         * The operation will fail if the topic does not exist. Users should ensure that there is a subscription
         * attached to this topic since messages published to a topic with no subscriptions are lost.
         */
        [JsonProperty(PropertyName = "deadLetterTopic")]
        public String DeadLetterTopic { get; set; }

        /**
         * The maximum number of delivery attempts for any message. The value must be between 5 and 100.
         *
         * The number of delivery attempts is defined as 1 + (the sum of number of NACKs and number of times the acknowledgement deadline
         * has been exceeded for the message).
         *
         * A NACK is any call to ModifyAckDeadline with a 0 deadline, or any call to Acknowledge after a deadline has expired.
         *
         * If not set, the default maximum delivery attempts is 5.
         */
        [JsonProperty(PropertyName = "maxDeliveryAttempts")]
        public Int32 MaxDeliveryAttempts { get; set; }
    }
}
