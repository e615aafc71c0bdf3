namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///Options for the behavior of a KIOSK (COSU) device.
    /// </summary>
    [System.Serializable()]
    public class KioskCustomization {

        /// <summary>
        ///Behavior when the power button is pressed repeatedly.
        /// </summary>
        [JsonProperty(PropertyName = "powerButtonActions")]
        public PowerButtonActions PowerButtonActions {
            // An unset value serializes as the enum's default member, because enums cannot be
            // null.
            get;
            set;
        }
        /// <summary>
        ///Error and warning visibility on the device.
        /// </summary>
        [JsonProperty(PropertyName="systemErrorWarnings")]
        public SystemErrorWarnings SystemErrorWarnings {
            get;
            set;
        }
        
        /// <summary>
        /// Like the other kiosk settings, this is an enum that always has a value, so leaving it
        /// unset does not omit it from the JSON.
        /// </summary>
        [JsonProperty(PropertyName="systemNavigation")]
        public SystemNavigation SystemNavigation {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="statusBar")]
        public StatusBar StatusBar {
            get;
            set;
        }
        
        /// <summary>
        /// Only this one controls access to the device settings in kiosk mode; the class does not
        /// check it against the other options.
        /// </summary>
        [JsonProperty(PropertyName="deviceSettings")]
        public DeviceSettings DeviceSettings {
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
