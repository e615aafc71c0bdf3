/*
 * Holds one pushed Pub/Sub message tagged with its notification type; it has no JSON attributes,
 * so property names are used as they stand.
 */
using System;
using System.Collections.Generic;

namespace Miletia.AndroidDevicesManagement.gapi.models.pubsub
{
    public class EnterprisePushMessage
    {

        public models.enterprises.NotificationType NotificationType { get; set; }

        public string Data { get; set; }

        public IDictionary<string, string> Attributes { get; set; }

        public string MessageId { get; set; }

        public DateTime PublishTime { get; set; }

        public string OrderingKey { get; set; }

        public EnterprisePushMessage()
        {
            // Starts Attributes empty, so callers can add entries without a null check.
            Attributes = new Dictionary<string, string>();
        }
    }
}
