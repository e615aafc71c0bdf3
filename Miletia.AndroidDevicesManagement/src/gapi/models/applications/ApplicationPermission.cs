using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.applications
{
    /// <summary>
    /// A permission the app requires. PermissionId is an opaque identifier, so match on it rather
    /// than on the localized Name or Description.
    /// </summary>
    [System.Serializable]
    public class ApplicationPermission
    {
        /// <summary>
        /// An opaque string uniquely identifying the permission.
        /// </summary>
        [JsonProperty(PropertyName = "permissionId")]
        public string PermissionId { get; set; }

        /// <summary>
        /// The name of the permission.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// A longer description of the permission, providing more detail on what it affects.
        /// Localized.
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }
    }
}
