/*
 * Carries an application's package name, display name and icon URL, serialized to JSON under
 * camel-case property names.
 */
using System;
using Newtonsoft.Json;

namespace Miletia.Web.Manager.Controllers
{
    [Serializable]
    public class ApplicationDetails
    {
        [JsonProperty(PropertyName = "packageName")]
        public string PackageName { get; set; }

        [JsonProperty(PropertyName = "applicationName")]
        public string ApplicationName { get; set; }

        [JsonProperty(PropertyName = "iconUrl")]
        public string IconUrl { get; set; }
    }
}
