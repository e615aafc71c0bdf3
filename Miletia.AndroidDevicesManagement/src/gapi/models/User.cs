/*
 * JSON model of a user, identified only by an account identifier string.
 */
using System;
using Newtonsoft.Json;

namespace Miletia.AndroidDevicesManagement.gapi.models
{
    [Serializable]
    public class User
    {
        [JsonProperty(PropertyName = "accountIdentifier")]
        public String AccountIdentifier { get; set; }
    }
}
