namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///Configuration for an Android permission and its grant state.
    /// </summary>
    [System.Serializable()]
    public class PermissionGrant {
        
        /// <summary>
        ///The Android permission or permission group.
        /// </summary>
        [JsonProperty(PropertyName = "permission")]
        public string Permission {
            // A plain string with no check against the known permissions.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="policy")]
        public PermissionPolicy Policy {
            // This enum always holds a value, so an unset grant carries the default member.
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
