/*
 * Serializable settings bag whose Newtonsoft.Json attributes fix the camelCase JSON key names,
 * such as clientId and rootTopic, that the serialized object carries.
 */
using Newtonsoft.Json;

namespace Miletia.Controllers.Web.Common
{
    public class MqttJsOptions
    {
        /// <summary>
        /// DefaultValueHandling.Ignore drops this key while the value is null, so readers of the
        /// JSON must treat agentIdentifier as optional.
        /// </summary>
        [JsonProperty("agentIdentifier", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string AgentIdentifier { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("rootTopic")]
        public string RootTopic { get; set; }
    }
}
