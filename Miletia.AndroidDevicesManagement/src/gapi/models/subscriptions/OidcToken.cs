/*
 * JSON model of the service account email and optional audience used to request an OIDC token for
 * push delivery.
 */
using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.subscriptions
{
    [Serializable]
    public class OidcToken
    {
        // Required.
        [JsonProperty(PropertyName = "serviceAccountEmail")]
        public String ServiceAccountEmail { get; set; }

        // Optional.
        [JsonProperty(PropertyName = "audience")]
        public String Audience { get; set; }
    }
}
