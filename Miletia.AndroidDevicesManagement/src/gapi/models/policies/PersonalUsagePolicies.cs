namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///Policies controlling personal usage on a company-owned device.
    /// </summary>
    [System.Serializable()]
    public class PersonalUsagePolicies {
        
        /// <summary>
        ///Whether camera usage on the device is always disabled.
        /// </summary>
        [JsonProperty(PropertyName = "cameraDisabled")]
        public bool CameraDisabled {
            // The bool properties are non-nullable, so unset means false and they are always
            // present in the object.
            get;
            set;
        }
        
        /// <summary>
        ///Whether screen capture is always disabled.
        /// </summary>
        [JsonProperty(PropertyName = "screenCaptureDisabled")]
        public bool ScreenCaptureDisabled {
            get;
            set;
        }
        
        /// <summary>
        ///List of account types for which modifying accounts should always be disabled.
        /// </summary>
        [JsonProperty(PropertyName = "accountTypesWithManagementDisabled")]
        public string[] AccountTypesWithManagementDisabled {
            get;
            set;
        }
        
        /// <summary>
        /// This is an int, so unset reads as 0. Any meaning the service gives to 0 is not enforced
        /// here.
        /// </summary>
        [JsonProperty(PropertyName="maxDaysWithWorkOff")]
        public int MaxDaysWithWorkOff {
            get;
            set;
        }
        
        /// <summary>
        /// An enum that is never null; when unset it carries the enum's default member.
        /// </summary>
        [JsonProperty(PropertyName="personalPlayStoreMode")]
        public PersonalPlayStoreMode PersonalPlayStoreMode {
            get;
            set;
        }
        
        /// <summary>
        /// Each entry pairs a package name with an install type. Duplicate package names are not
        /// rejected here.
        /// </summary>
        [JsonProperty(PropertyName="personalApplications")]
        public PersonalApplicationPolicy[] PersonalApplications {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="privateSpacePolicy")]
        public PrivateSpacePolicy PrivateSpacePolicy {
            get;
            set;
        }
        
        /// <summary>
        /// Like the other enum fields here, it is sent even when nobody set it.
        /// </summary>
        [JsonProperty(PropertyName="bluetoothSharing")]
        public BluetoothSharing BluetoothSharing {
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
