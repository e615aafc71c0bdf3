namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///A compliance rule condition which is satisfied if there exists any matching NonComplianceDetail for the device.
    ///A NonComplianceDetail matches the condition if all the fields which are set within the condition also match the NonComplianceDetail's fields.
    /// </summary>
    [System.Serializable()]
    [System.Obsolete]
    public class NonComplianceDetailCondition {
        
        /// <summary>
        /// Left null when the condition should match any setting; only fields that are set take
        /// part in the match.
        /// </summary>
        [JsonProperty(PropertyName="settingName")]
        public string SettingName {
            get;
            set;
        }
        
        /// <summary>
        /// An enum, so it always carries a value; an unset property holds the enum's default
        /// member.
        /// </summary>
        [JsonProperty(PropertyName="nonComplianceReason")]
        public NonComplianceReason NonComplianceReason {
            get;
            set;
        }
        
        /// <summary>
        /// Narrows the match to details about one app package. Null leaves the package
        /// unconstrained.
        /// </summary>
        [JsonProperty(PropertyName="packageName")]
        public string PackageName {
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
