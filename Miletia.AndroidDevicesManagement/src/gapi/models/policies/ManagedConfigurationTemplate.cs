/*
 * Names a template by id and supplies string-to-string variables for it, read and written with
 * Json.NET.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///A managed configuration template for configuring an app.
    /// </summary>
    [System.Serializable()]
    public class ManagedConfigurationTemplate {

        /// <summary>
        /// Required.Always makes Json.NET throw a JsonSerializationException when templateId is
        /// missing or null, both on reading and on writing.
        /// </summary>
        [JsonProperty(PropertyName = "templateId", Required = Required.Always)]
        public string TemplateId {
            get;
            set;
        }
        
        [JsonProperty(PropertyName = "configurationVariables", Required = Required.Default)]
        public IDictionary<string, string> ConfigurationVariables {
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
