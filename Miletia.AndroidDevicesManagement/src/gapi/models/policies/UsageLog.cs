namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;

    #pragma warning disable 1591

    /// <summary>
    ///Configuration related to the device's internal activity logs available through the Logs API.
    /// </summary>
    [System.Serializable()]
    public class UsageLog {
        /// <summary>
        ///The set of event types that are enabled for this device.
        ///For a list of log types, see :
        ///https://developers.google.com/android/management/reporting-events
        /// </summary>
        [JsonProperty(PropertyName = "enabledLogTypes")]
        public LogType[] EnabledLogTypes {
            // Duplicate entries are not removed, and null is kept apart from empty.
            get;
            set;
        }
        
        /// <summary>
        ///Event types for which logs may be uploaded when the device is connected to a cellular network. Logs are always uploaded when the device is connected to an unmetered network (e.g. Wi-Fi).
        /// </summary>
        [JsonProperty(PropertyName="uploadOnCellularAllowed")]
        public LogType[] UploadOnCellularAllowed {
            // Kept separate from EnabledLogTypes; nothing here checks that it is a subset of that
            // list.
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
