using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// Provides a certificate used by the application for additional verification of
    /// application integrity.
    [Serializable]
    public class ApplicationSigningKeyCert
    {
        /// The certificate data.
        [JsonProperty(PropertyName = "certificate")]
        public string Certificate { get; set; }

    }
}
