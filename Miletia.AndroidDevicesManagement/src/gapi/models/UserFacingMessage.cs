/*
 * JSON model of a message for display: a default text plus alternative texts in a dictionary keyed
 * by string.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models
{
    [Serializable]
    public class UserFacingMessage
    {
        [JsonProperty(PropertyName = "localizedMessages")]
        public IDictionary<String, String> LocalizedMessages { get; set; }
        
        [JsonProperty(PropertyName = "defaultMessage")]
        public String DefaultMessage { get; set; }
    }
}
