/*
 * Pairs an application permission's id and name with its PermissionPolicy value, written to JSON
 * under camelCase names for the UI.
 */
using Newtonsoft.Json;
using Miletia.AndroidDevicesManagement.gapi.models.policies;
using Miletia.Dao.Models;

namespace Miletia.AndroidDevicesManagement.Dao.Models
{
    public class AndroidApplicationPermission : IUiModel
    {
        [JsonProperty(PropertyName = "permissionId")]
        public string PermissionId { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "value")]
        public PermissionPolicy Value { get; set; }
    }
}
