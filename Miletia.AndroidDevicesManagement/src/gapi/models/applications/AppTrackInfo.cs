using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.applications
{
    /// <summary>
    /// A release track of the app. Match on TrackId, because TrackName is localized.
    /// </summary>
    [System.Serializable]
    public class AppTrackInfo
    {
        /// <summary>
        /// The unique identifier for this track.
        /// </summary>
        [JsonProperty(PropertyName = "trackId")]
        public string TrackId { get; set; }

        /// <summary>
        /// The name of the track. Localized.
        /// </summary>
        [JsonProperty(PropertyName = "trackName")]
        public string TrackName { get; set; }
    }
}
