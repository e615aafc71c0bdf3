using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.devices
{
    /// <summary>
    /// One posture finding. SecurityRisk gives its severity, and Advice holds the messages shown to
    /// the user, which may be null.
    /// </summary>
    [System.Serializable]
    public class PostureDetail
    {
        /// <summary>
        /// Corresponds to the severity associated with the message. This is representative
        /// of the severity perceived by the end user. E.g. DETAIL indicates an informative
        /// message while SEVERE represents a more severe message that end-users must pay attention
        /// or act on.
        /// </summary>
        [JsonProperty(PropertyName = "securityRisk")]
        public SecurityRisk SecurityRisk { get; set; }

        /// <summary>
        /// Advice on device posture defined by Google's Device Trust API.
        /// </summary>
        [JsonProperty(PropertyName = "advice")]
        public UserFacingMessage[] Advice { get; set; }
    }
}
