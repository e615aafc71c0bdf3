namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///Configuration info for an Android app that can be controlled by an EMM via the Google Play EMM API.
    /// </summary>
    [System.Serializable()]
    public class ExtensionConfig {

        /// <summary>
        ///The SHA-256 fingerprint of the app's signing certificate. This must not be empty.
        /// </summary>
        [JsonProperty(PropertyName = "signingKeyFingerprintsSha256")]
        [System.Obsolete()]
        public string[] SigningKeyFingerprintsSha256 {
            // Obsolete, so any use gives a compiler warning. Nothing here enforces the rule that
            // the list must not be empty.
            get;
            set;
        }
        
        [JsonProperty(PropertyName="notificationReceiver")]
        [System.Obsolete()]
        public string NotificationReceiver {
            // Also obsolete, and kept only so the JSON field still maps.
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
