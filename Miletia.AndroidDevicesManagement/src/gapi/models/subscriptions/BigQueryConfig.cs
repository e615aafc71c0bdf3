using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.subscriptions
{
    [Serializable]
    public class BigQueryConfig
    {
        // The table name to which messages will be written, formatted as “projects/{projectId}/datasets/{datasetId}
        // /tables/{tableId}.”
        [JsonProperty(PropertyName = "table")]
        public String Table { get; set; }

        // Indicates whether or not Cloud Pub/Sub should use the topic's schema to write messages to BigQuery.
        // If false, messages are written to a single 'data' column of BYTES type.
        // If true, the topic must have a message encoding and a schema, and Cloud Pub/Sub validates messages against
        // the topic's schema before writing.
        // Otherwise, the write to BigQuery will fail.
        [JsonProperty(PropertyName = "useTopicSchema")]
        public Boolean UseTopicSchema { get; set; }
        
        /// <summary>
        /// When true, extra message metadata is written to the table together with the message.
        /// </summary>
        [JsonProperty(PropertyName = "writeMetadata")]
        public Boolean WriteMetadata { get; set; }
                
        /// <summary>
        /// Lets fields absent from the table be dropped rather than failing the write.
        /// </summary>
        [JsonProperty(PropertyName = "dropUnknownFields")]
        public Boolean DropUnknownFields { get; set; }

        /// <summary>
        /// Status value reported by the service.
        /// </summary>
        [JsonProperty(PropertyName = "state")]
        public BigQueryState State { get; set; }
    }
}
