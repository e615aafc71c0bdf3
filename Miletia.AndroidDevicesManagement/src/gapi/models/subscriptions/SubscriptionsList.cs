/*
 * One page of subscription names plus the token for the next page. It does not derive from
 * ModelsList.
 */
using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models.subscriptions
{
    [Serializable]
    public class SubscriptionsList
    {
        [JsonProperty(PropertyName = "subscriptions")]
        public String[] SubscriptionsNames { get; set; }
        
        [JsonProperty(PropertyName = "nextPageToken")]
        public String NextPageToken { get; set; }
    }
}
