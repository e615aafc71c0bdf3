namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///A list of package names.
    /// </summary>
    [System.Serializable()]
    public class PackageNameList {
        
        /// <summary>
        ///An array of package names.
        /// </summary>
        [JsonProperty(PropertyName = "packageNames")]
        public string[] PackageNames {
            // Null and an empty array are kept as two separate states.
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
