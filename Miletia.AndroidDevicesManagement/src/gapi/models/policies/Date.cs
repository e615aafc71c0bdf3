/*
 * Stores a calendar date as three separate integers under the JSON names year, month and day;
 * nothing is validated, so any combination is accepted.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.policies {
    using System;
    using Newtonsoft.Json;
    
    #pragma warning disable 1591
    
    /// <summary>
    ///Copied from :
    ///https://developers.google.com/protocol-buffers/docs/reference/google.type
    /// </summary>
    [System.Serializable()]
    public class Date {
        
        /// <summary>
        /// A key missing from the JSON leaves the value at 0 rather than null, since int is not
        /// nullable.
        /// </summary>
        [JsonProperty(PropertyName="year")]
        public int Year {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="month")]
        public int Month {
            get;
            set;
        }
        
        [JsonProperty(PropertyName="day")]
        public int Day {
            get;
            set;
        }
    }
    #pragma warning restore 1591
}
