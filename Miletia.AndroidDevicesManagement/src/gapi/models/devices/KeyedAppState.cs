using System;
using Google.Apis.Json;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// A state an app on the device reports under a key. Key is required. CreateTime and
    /// LastUpdateTime are filled by the service, so a missing time stays at DateTime.MinValue
    /// instead of null.
    /// </summary>
    [Serializable]
    public class KeyedAppState
    {
        /// <summary>
        /// Required. The key for the app-defined state.
        /// </summary>
        [JsonProperty(PropertyName = "key")]
        public string Key { get; set; }

        /// <summary>
        /// The severity of the app-defined state.
        /// </summary>
        [JsonProperty(PropertyName = "severity")]
        public Severity Severity { get; set; }

        /// <summary>
        /// The message for the app-defined state.
        /// </summary>
        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        /// <summary>
        /// The data for the app-defined state.
        /// </summary>
        [JsonProperty(PropertyName = "data")]
        public string Data { get; set; }

        /// <summary>
        /// Output only. The creation time of the app-defined state.
        /// </summary>
        [JsonProperty(PropertyName = "createTime")]
        [JsonConverter(typeof(RFC3339DateTimeConverter))]
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// Output only. The last update time of the app-defined state.
        /// </summary>
        [JsonProperty(PropertyName = "lastUpdateTime")]
        [JsonConverter(typeof(RFC3339DateTimeConverter))]
        public DateTime LastUpdateTime { get; set; }
    }
}
