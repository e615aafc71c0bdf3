/*
 * JSON model of one batch of usage log events reported for a device and user, with the time the
 * batch was retrieved. The events array is read through UsageLogEventConverter, which keeps only
 * the entries it can map to a known event class.
 */
using System;
using Google.Apis.Json;
using Newtonsoft.Json;
using Miletia.AndroidDevicesManagement.gapi.models.log_events;

namespace Miletia.AndroidDevicesManagement.gapi.models
{
    [Serializable]
    public class BatchUsageLogEvents
    {
        [JsonProperty(PropertyName = "device")]
        public String DeviceName { get; set; }

        [JsonProperty(PropertyName = "user")]
        public String UserName { get; set; }
        
        /// <summary>
        /// With Ignore, a RetrievalTime left at default(DateTime) is omitted when writing. When
        /// present, RFC3339DateTimeConverter handles the string form.
        /// </summary>
        [JsonProperty(PropertyName = "retrievalTime", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(RFC3339DateTimeConverter))]
        public DateTime RetrievalTime { get; set; }
        
        [JsonProperty(PropertyName = "usageLogEvents")]
        [JsonConverter(typeof(UsageLogEventConverter))]
        public UsageLogEvent[] UsageLogEvents { get; set; }
    }
}
