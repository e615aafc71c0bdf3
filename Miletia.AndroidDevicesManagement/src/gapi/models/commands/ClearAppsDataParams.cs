using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    /// <summary>
    /// Names of the packages whose data the command should clear.
    /// </summary>
    [System.Serializable]
    public class ClearAppsDataParams
    {
        /// <summary>
        /// The policy for listing apps has to be set to being able to list all apps for clearing
        /// data to be enable on this call.
        /// </summary>
        [JsonProperty(PropertyName = "packageNames")]
        public string[] PackageNames { get; set; }
    }
}
