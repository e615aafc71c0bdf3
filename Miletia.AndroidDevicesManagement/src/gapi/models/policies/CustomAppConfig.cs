using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Free-form managed configuration. Keys and value types follow the app's own schema, so values
    /// stay untyped objects.
    /// </summary>
    [Serializable]
    public class CustomAppConfig
    {
        /// The custom configuration for the application. For the format of
        /// the configuration, a schema must be retrieved out-of-band from the managed
        /// configuration class returned by application restrictions manager.
        [JsonProperty(PropertyName = "customConfig")]
        public IDictionary<string, object> CustomConfig { get; set; }
    }
}
