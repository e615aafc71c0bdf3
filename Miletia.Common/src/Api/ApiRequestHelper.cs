/*
 * Builds authenticated requests against a fixed base URI and turns HTTP results into Response
 * objects. The constructor checks and stores the URI, optional proxy, agent identifier and key,
 * and each CreateRequest call combines them. The static CreateResponse overloads use reflection: a
 * Response<X> target gets its model deserialized from JSON, and other types get only a status
 * code.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Miletia.Common.Api
{
    /// <inheritdoc />
    public class ApiRequestHelper : IApiRequestHelper
    {
        private readonly Guid _agentIdentifier;
        private readonly string _apiKey;
        private readonly Uri _uri;
        private readonly WebProxy _webProxy;

        /// <summary>
        /// Parametrized constructor that initializes the instance.
        /// </summary>
        public ApiRequestHelper(Uri uri, WebProxy webProxy, Guid agentIdentifier, string apiKey)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }
            if (agentIdentifier == Guid.Empty)
            {
                throw new ArgumentException("The agent identifier cannot be empty", nameof(agentIdentifier));
            }
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new ArgumentNullException(nameof(apiKey));
            }

            _uri = uri;
            _webProxy = webProxy;
            _agentIdentifier = agentIdentifier;
            _apiKey = apiKey;
        }

        /// <inheritdoc />
        public Request CreateRequest(string path, TimeSpan timeout = default)
        {
            // The token is the Base64 of the UTF-8 text "identifier:key", with the Guid in its
            // default hyphenated form.
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_agentIdentifier}:{_apiKey}"));
            // The path is appended to the URI text with no separator added, so a base ending in
            // "/api/" plus "items" gives "/api/items".
            return new Request($"{_uri}{path}", _webProxy, token, timeout);
        }

        /// <summary>
        /// Create a empty <see cref="Response"/>.
        /// </summary>
        public static T CreateResponse<T>(HttpStatusCode statusCode, bool succeed = true, IApiError error = null) where T : Response
        {
            // For Response<X> with X a non-nullable value type, the matching three-argument
            // constructor throws.
            return (T)Activator.CreateInstance(typeof(T), statusCode, succeed, error);
        }

        /// <summary>
        /// Create a <see cref="Response"/> using the json as data.
        /// </summary>
        public static T CreateResponse<T>(HttpStatusCode statusCode, string json, JsonSerializerSettings settings) where T : Response
        {
            var responseType = typeof(T);
            var responseLinkedType = typeof(Response<>);

            if (responseType.IsGenericType && responseType.GetGenericTypeDefinition() == responseLinkedType)
            {
                var genericArguments = responseType.GetGenericArguments();

                // The first generic argument is the target type for the JSON.
                var model = JsonConvert.DeserializeObject(json, genericArguments[0], settings);

                return (T) Activator.CreateInstance(responseType, statusCode, model);
            }

            // Any other T, including plain Response, ignores the JSON and reports success.
            return CreateResponse<T>(statusCode);
        }
    }
}
