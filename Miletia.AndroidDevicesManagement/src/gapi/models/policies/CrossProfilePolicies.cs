/*
 * Groups cross-profile settings into one JSON object. Each property holds a value of another type
 * under its JsonProperty name, and Json.NET fills whichever members the JSON contains. No values
 * are checked here, so the class only shapes the data.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///Policies controlling personal usage on a company-owned device with a work profile, from the perspective of the work profile.
    /// </summary>
    [System.Serializable()]
    public class CrossProfilePolicies {
        
        [JsonProperty(PropertyName="showWorkContactsInPersonalProfile")]
        public ShowWorkContactsInPersonalProfile ShowWorkContactsInPersonalProfile {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="crossProfileCopyPaste")]
        public CrossProfileCopyPaste CrossProfileCopyPaste {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="crossProfileDataSharing")]
        public CrossProfileDataSharing CrossProfileDataSharing {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="workProfileWidgetsDefault")]
        public WorkProfileWidgetsDefault WorkProfileWidgetsDefault {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="crossProfileAppFunctions")]
        public CrossProfileAppFunctions CrossProfileAppFunctions {
            get;
            set;
        }
        
        /// <summary>
        /// Unlike the other members, this takes a PackageNameList wrapper instead of a bare string
        /// array, so in JSON it appears as an object holding a packageNames array, e.g.
        /// {"packageNames": ["a.b"]}.
        /// </summary>
        [JsonProperty(PropertyName="exemptionsToShowWorkContactsInPersonalProfile")]
        public PackageNameList ExemptionsToShowWorkContactsInPersonalProfile {
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
