namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///Configuration info for an HTTP proxy. For a direct proxy, set the host, port, and excluded hosts fields. For a PAC proxy, set the pacUri field.
    /// </summary>
    [System.Serializable()]
    public class ProxyInfo {
        
        [JsonProperty(PropertyName="host")]
        public string Host {
            get;
            set;
        }
        
        /// <summary>
        /// An int, so unset reads as 0. No port range is checked here.
        /// </summary>
        [JsonProperty(PropertyName="port")]
        public int Port {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="excludedHosts")]
        public string[] ExcludedHosts {
            // Applies only to a direct proxy; null and empty are kept apart.
            get;
            set;
        }
        
        /// <summary>
        /// Use this alone for a PAC proxy. Nothing here stops it being set together with Host and
        /// Port.
        /// </summary>
        [JsonProperty(PropertyName="pacUri")]
        public string PacUri {
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
