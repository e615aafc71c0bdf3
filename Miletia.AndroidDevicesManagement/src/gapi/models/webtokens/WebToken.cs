/*
 * JSON model of a web token with its name, value, parent frame URL, enabled features and a legacy
 * permissions array. Every property uses DefaultValueHandling.Ignore, so null members are left out
 * of the written JSON. A request can therefore send only the fields it sets, while Name and Value
 * are filled from a response.
 */
using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.webtokens
{
    // Inspired by https://developers.google.com/android/management/reference/rest/v1/enterprises.webTokens#WebToken
    [Serializable]
    public class WebToken
    {
        /// <summary>
        /// When Name is null it is omitted on write. The same holds for every other property in
        /// this class.
        /// </summary>
        [JsonProperty(PropertyName = "name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public String Name { get; set; }

        [JsonProperty(PropertyName = "value", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public String Value { get; set; }
        // Deprecated by Android Management API.
        [JsonProperty(PropertyName = "permissions", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [Obsolete("Deprecated by Google")]
        public WebTokenPermission[] Permissions { get; set; }

        // Required.
        [JsonProperty(PropertyName = "parentFrameUrl", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public String ParentFrameUrl { get; set; }
        
        /// <summary>
        /// Iframe Features
        /// </summary>
        [JsonProperty(PropertyName = "enabledFeatures", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IframeFeatures EnabledFeatures { get; set; }
    }
}
