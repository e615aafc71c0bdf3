using System;
using Google.Apis.Json;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// System update state. UpdateReceivedTime is only set when the device is up to date. Because
    /// the property is not nullable, an unset time reads as DateTime.MinValue.
    /// </summary>
    [Serializable]
    public class SystemUpdateInfo
    {
        /// <summary>
        /// Output only. The latest available update status.
        /// </summary>
        [JsonProperty(PropertyName = "updateStatus")]
        public UpdateStatus UpdateStatus { get; set; }

        /// <summary>
        /// Output only. The update receipt time for the currently applied system update.
        /// This field is only set when the update_status is UPDATE_STATUS_UP_TO_DATE. If
        /// Android Device Policy hasn't seen an update yet, this will be empty.
        /// </summary>
        [JsonProperty(PropertyName = "updateReceivedTime")]
        [JsonConverter(typeof(RFC3339DateTimeConverter))]
        public DateTime UpdateReceivedTime { get; set; }
    }
}
