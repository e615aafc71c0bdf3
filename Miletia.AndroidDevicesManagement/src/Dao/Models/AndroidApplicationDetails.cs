/*
 * Carries an application's package name, display name, icon URL, managed properties, template id
 * and Play Store availability to the UI. Each property has an explicit camelCase JSON name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Miletia.AndroidDevicesManagement.gapi.models.applications;
using Miletia.Dao.Models;

namespace Miletia.AndroidDevicesManagement.Dao.Models
{
    [System.Serializable]
    public class AndroidApplicationDetails : IUiModel
    {
        [JsonProperty(PropertyName = "packageName")]
        public string PackageName { get; set; }

        [JsonProperty(PropertyName = "applicationName")]
        public string ApplicationName { get; set; }

        [JsonProperty(PropertyName = "iconUrl")]
        public string IconUrl { get; set; }

        /// <summary>
        /// This list uses the ManagedProperty type from the gapi applications model and stays null
        /// unless it is set.
        /// </summary>
        [JsonProperty(PropertyName = "managedProperties")]
        public IList<ManagedProperty> ManagedProperties { get; set; }

        [JsonProperty(PropertyName = "templateId")]
        public string TemplateId { get; set; }

        [JsonProperty(PropertyName = "isAvailableInPlayStore")]
        public bool IsAvailableInPlayStore { get; set; }
    }
}
