using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Configuration for an always-on VPN connection.
    /// </summary>
    [System.Serializable]
    public class AlwaysOnVpnPackage
    {
        /// <summary>
        /// The package name of the VPN app.
        /// </summary>
        [JsonProperty(PropertyName = "packageName")]
        public string PackageName { get; set; }

        /// <summary>
        /// Whether to lock network traffic when the VPN is not connected.
        /// </summary>
        [JsonProperty(PropertyName = "lockdownEnabled")]
        public bool LockdownEnabled { get; set; }
    }
}
