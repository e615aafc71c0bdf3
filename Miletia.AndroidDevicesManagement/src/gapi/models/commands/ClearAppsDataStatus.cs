using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    /// <summary>
    /// Results of clearing app data. MapConverter reads the JSON object of per-package entries into
    /// a Map.
    /// </summary>
    [System.Serializable]
    public class ClearAppsDataStatus
    {
        /// <summary>
        /// The results for each of the apps that we tried to clear data for.
        /// </summary>
        [JsonProperty(PropertyName = "results")]
        [JsonConverter(typeof(MapConverter<PerAppResult>))]
        public Map<PerAppResult> Results { get; set; }
    }
}
