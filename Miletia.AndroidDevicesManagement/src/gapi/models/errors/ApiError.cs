using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.errors
{
    /// The Error object
    [Serializable]
    public class ApiError
    {
        /// The error code.
        [JsonProperty(PropertyName = "code")]
        public int Code { get; set; }

        /// The error message.
        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Envelope for an error response, which wraps the error under an "error" key.
    /// </summary>
    [Serializable]
    public class ApiErrorResult
    {
        /// The Error object
        [JsonProperty(PropertyName = "error")]
        public ApiError Error { get; set; }
    }
}
