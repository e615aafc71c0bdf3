using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.signupurls
{
    /// A signup URL.
    [Serializable]
    public class SignupUrl
    {
        /// Name of the resource.
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// The URL where a user can sign up for an enterprise. Open this URL in a browser to
        /// complete the enterprise signup flow.
        [JsonProperty(PropertyName = "url")]
        public Uri RegistrationUrl { get; set; }
    }
}
