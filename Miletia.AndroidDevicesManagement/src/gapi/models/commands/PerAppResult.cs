using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    /// <summary>
    /// The clearing outcome for a single package, keyed by package name in ClearAppsDataStatus.
    /// </summary>
    [System.Serializable]
    public class PerAppResult
    {
        /// <summary>
        /// The package for which result represents.
        /// </summary>
        [JsonProperty(PropertyName = "clearingResult")]
        public ClearingResult ClearingResult { get; set; }
    }
}
