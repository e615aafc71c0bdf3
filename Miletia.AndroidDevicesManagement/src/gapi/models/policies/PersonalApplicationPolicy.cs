namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///Policy for a individual application while using the device for personal use.
    /// </summary>
    [System.Serializable()]
    public class PersonalApplicationPolicy {
        
        [JsonProperty(PropertyName="packageName")]
        public string PackageName {
            // Paired with InstallType; the name is not checked here.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="installType")]
        public PersonalInstallType InstallType {
            // An enum, so an unset entry holds the default member.
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
