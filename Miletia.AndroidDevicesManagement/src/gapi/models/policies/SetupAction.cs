namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///An action shown during setup.
    ///This can interact with another app and start an activity.
    /// </summary>
    [System.Serializable()]
    public class SetupAction {
        
        /// <summary>
        ///The title of the action.
        /// </summary>
        [JsonProperty(PropertyName = "title")]
        public UserFacingMessage Title {
            get;
            set;
        }

        /// <summary>
        /// A UserFacingMessage, the same as Title; it may be null.
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        public UserFacingMessage Description {
            get;
            set;
        }

        /// <summary>
        ///An action to launch an app.
        /// </summary>
        [JsonProperty(PropertyName = "launchApp")]
        public LaunchAppAction LaunchApp {
            // Null when the setup action does not launch an app.
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
