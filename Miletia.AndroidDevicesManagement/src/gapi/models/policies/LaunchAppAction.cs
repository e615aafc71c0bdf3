namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///An action to launch an app.
    /// </summary>
    [System.Serializable()]
    public class LaunchAppAction {
        
        /// <summary>
        ///The package name of the app to launch
        /// </summary>
        [JsonProperty(PropertyName = "packageName")]
        public string PackageName {
            // A bare string that is not checked; null leaves the app to launch unset.
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
