using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.subscriptions
{
    [Serializable]
    public class PushConfig
    {
        /// <summary>
        /// Serialised through Json.NET's Uri handling as the address of the push target.
        /// </summary>
        [JsonProperty(PropertyName = "pushEndpoint")]
        public Uri PushEndpoint { get; set; }

        // Endpoint configuration attributes that can be used to control different publishing behavior:
        // https://cloud.google.com/pubsub/docs/push#properties_of_a_push_subscription
        [JsonProperty(PropertyName = "attributes")]
        public IDictionary<String, String> Attributes { get; set; }

        // If specified, Pub/Sub will generate and attach an OIDC JWT token as an Authorization header in
        // the HTTP request for every pushed message.
        [JsonProperty(PropertyName = "oidcToken")]
        public OidcToken OidcToken { get; set; }
    }
}
