/*
 * JSON response body carrying a token id with an optional continue URL and alert text, serialized
 * under the lower-camel names given.
 */
using Newtonsoft.Json;
using System;

namespace Miletia.Common.Manager.Token
{
    [JsonObject]
    public class GetTokenResponse
    {
        [JsonProperty("token")]
        public Guid TokenId { get; set; }

        [JsonProperty("continueUrl")]
        public string ContinueUrl { get; set; }

        [JsonProperty("alertText")]
        public string AlertText { get; set; }
    }
}
