/*
 * Holds one rule as plain data for JSON exchange through Newtonsoft.Json. Each property is bound
 * to its camel-case JSON name by JsonProperty, and any field missing from the input stays null
 * after deserialization.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///A rule for auto-choosing a KeyChain certificate alias for apps.
    /// </summary>
    [System.Serializable()]
    public class ChoosePrivateKeyRule {
        
        [JsonProperty(PropertyName="urlPattern")]
        public string UrlPattern {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="packageNames")]
        public string[] PackageNames {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="privateKeyAlias")]
        public string PrivateKeyAlias {
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
