using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Configuration for setting up the work account on the device.
    /// </summary>
    [System.Serializable]
    public class WorkAccountSetupConfig
    {
        /// <summary>
        /// Type of Google Account authentication, if any, that the user should complete to add the account to the device.
        /// </summary>
        [JsonProperty(PropertyName = "authenticationType")]
        public AuthenticationType AuthenticationType { get; set; }
    }
}
