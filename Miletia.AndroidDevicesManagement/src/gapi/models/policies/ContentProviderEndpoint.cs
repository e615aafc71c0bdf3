/*
 * Holds a uri, an owning package name and the SigningCertsSha256 strings for one endpoint as
 * JSON-mapped data, referenced from OncCertificateProvider; Json.NET fills each property by its
 * JsonProperty name and leaves absent ones null.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///A content provider endpoint through which client certificates are provided.
    /// </summary>
    [System.Serializable()]
    public class ContentProviderEndpoint {
        
        [JsonProperty(PropertyName="uri")]
        public string Uri {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="packageName")]
        public string PackageName {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="signingCertsSha256")]
        public string[] SigningCertsSha256 {
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
