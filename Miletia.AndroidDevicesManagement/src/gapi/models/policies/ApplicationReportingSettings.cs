using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Application reporting settings.
    /// </summary>
    [System.Serializable]
    public class ApplicationReportingSettings
    {
        /// <summary>Whether removed apps are included in application reports.</summary>
        [JsonProperty(PropertyName = "includeRemovedApps")]
        public bool IncludeRemovedApps { get; set; }
    }
}
