namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///A default activity for handling intents that match a particular intent filter.
    /// </summary>
    [System.Serializable()]
    public class PersistentPreferredActivity {
        
        /// <summary>
        ///The android package name of the preferred activity.
        /// </summary>
        [JsonProperty(PropertyName = "receiverActivity")]
        public string ReceiverActivity {
            // A bare string, so the format of the value is not checked.
            get;
            set;
        }

        /// <summary>
        ///The intent actions of the intent filter. At least one must be provided. To see a list of actions, go to : http://developer.android.com/reference/android/content/Intent.html
        /// </summary>
        [JsonProperty(PropertyName = "actions")]
        public string[] Actions {
            // Nothing here enforces "at least one"; a null or empty array is passed on as it is.
            get;
            set;
        }

        /// <summary>
        ///The intent categories of the intent filter. See : http://developer.android.com/reference/android/content/Intent.html#CATEGORY_DEFAULT
        /// </summary>
        [JsonProperty(PropertyName = "categories")]
        public string[] Categories {
            // A null array and an empty array stay apart here and are not made the same.
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
