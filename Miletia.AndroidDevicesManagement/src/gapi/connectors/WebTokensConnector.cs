/*
 * Creates an enterprise web token by POSTing the given WebToken, serialized to JSON, to
 * "{name}/webTokens" under the management API base URL. It returns the WebToken that the inherited
 * Post helper gives back. All input checks run before any request: a blank name or null token
 * throws ArgumentNullException, and a name failing IsValidEnterpriseName throws ArgumentException.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Miletia.AndroidDevicesManagement.gapi.models.webtokens;
using Miletia.AndroidDevicesManagement.Models;
using Miletia.Common.Logging;

namespace Miletia.AndroidDevicesManagement.gapi.connectors
{
    class WebTokensConnector : Connector
    {
        private static string BASE_URL => AndroidConstants.ManagementApiBaseUrl;

        private readonly ILogger _logger;

        public WebTokensConnector(IProject project) : base(project)
        {
            _logger = Logger.GetLogger(this, AndroidConstants.ANDROID_LOGGER_NAME);
        }

        /// <summary>
        /// Creates a new web token for an enterprise.
        /// </summary>
        /// <param name="name">The name of the enterprise which contains the Web Token</param>
        /// <param name="webToken">Object that contains the Web Token</param>
        public WebToken Create(string name, WebToken webToken)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));
            if (webToken == null)
                throw new ArgumentNullException(nameof(webToken));

            if (!name.IsValidEnterpriseName())
                throw new ArgumentException("name is not a valid enterprise name");

            _logger.Debug($"Creating web token for enterprise '{name}'.");

            try
            {
                // The request body is the token's JSON, UTF-8 encoded, sent with content type
                // application/json.
                var content = new StringContent(JsonConvert.SerializeObject(webToken), Encoding.UTF8, "application/json");
                return Post<WebToken>($"{BASE_URL}/{name}/webTokens", null, content);
            }
            catch (Exception ex)
            {
                // Any failure, including serialization, is logged and rethrown unchanged.
                _logger.Error("An error occurs while creating a web token.", ex);
                throw;
            }
        }
    }
}
