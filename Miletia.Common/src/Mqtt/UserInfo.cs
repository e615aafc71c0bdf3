using Newtonsoft.Json;
using System;

namespace Miletia.Common.Mqtt
{
    /// <summary>
    /// Null strings and a null IsDomainAdmin or LoginTime are left out of the JSON; the two plain
    /// bools are always written.
    /// </summary>
    [Serializable]
    public class UserInfo
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Username { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Domain { get; set; }

        /// <summary>
        /// True only when both name and domain are blank, so a domain alone is not an empty user.
        /// </summary>
        [JsonIgnore]
        public bool IsEmptyUser => string.IsNullOrWhiteSpace(Username) && string.IsNullOrWhiteSpace(Domain);

        public bool IsLocalAdmin { get; set; }

        public bool DomainUnreachable { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? IsDomainAdmin { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DateTime? LoginTime { get; set; }
    
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string EventReason { get; set; }
    }
}
