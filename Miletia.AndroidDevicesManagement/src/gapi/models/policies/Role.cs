using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Roles that will be assigned to the KIOSK app.
    /// </summary>
    [System.Serializable]
    public class Role
    {
        /// <summary>
        /// The type of the role that will be assigned
        /// </summary>
        [JsonProperty(PropertyName = "roleType")]
        public RoleType RoleType { get; set; }
    }
}
