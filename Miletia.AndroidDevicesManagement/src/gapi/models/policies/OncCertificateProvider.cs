namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///Configuration for providing client certificates for use by Open Network Configuration.
    /// </summary>
    [System.Serializable()]
    public class OncCertificateProvider {
        
        /// <summary>
        ///List of references identifying client certificates which are accessible via the certificate provider.
        /// </summary>
        [JsonProperty(PropertyName = "certificateReferences")]
        public string[] CertificateReferences {
            // Null and empty arrays are kept apart and passed through to JSON unchanged.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="contentProviderEndpoint")]
        public ContentProviderEndpoint ContentProviderEndpoint {
            // A single endpoint object; when null there is no endpoint to read certificates from.
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
