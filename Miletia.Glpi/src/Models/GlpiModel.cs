/*
 * Carries connection settings, a token and on/off switches, mapped to JSON keys that mix
 * snake_case and PascalCase names.
 */
using Newtonsoft.Json;
using System;

namespace Miletia.Glpi.Models
{
    [Serializable]
    public class GlpiModel
    {
        #region Public properties
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("user_token")]
        public string UserToken { get; set; }

        [JsonProperty("AutoAddNewAgent")]
        public bool AutoAddNewAgent { get; set; }

        /// <summary>
        /// Nullable, so a missing or null JSON value stays null instead of defaulting to false.
        /// </summary>
        [JsonProperty("Enabled")]
        public bool? Enabled { get; set; }
        #endregion
    }
}
