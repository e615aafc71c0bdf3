namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///A period of time, given by a start date and an end date. During this period, OTA and all other system updates will be blocked. Updates will once again be permitted after this period ends.
    /// </summary>
    [System.Serializable()]
    public class FreezePeriod {
        
        /// <summary>
        /// Both ends are Date objects and may be null. No ordering between start and end is
        /// enforced here.
        /// </summary>
        [JsonProperty(PropertyName="startDate")]
        public Date StartDate {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="endDate")]
        public Date EndDate {
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
