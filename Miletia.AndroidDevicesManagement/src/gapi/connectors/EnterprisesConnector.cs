using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Google;
using Miletia.AndroidDevicesManagement.gapi.models.enterprises;
using Miletia.AndroidDevicesManagement.Models;
using Miletia.Common.Logging;

namespace Miletia.AndroidDevicesManagement.gapi.connectors
{
    /// <summary>
    /// Wraps the enterprise calls of the Android Management API for the project held by the base
    /// connector. Each method validates its arguments before any request is sent and logs then
    /// rethrows failures it does not map to a return value.
    /// </summary>
    internal class EnterprisesConnector : Connector
    {
        #region Constants

        private static string BASE_URL => AndroidConstants.ManagementApiBaseUrl;

        #endregion

        #region Constructors

        private readonly ILogger _logger;

        public EnterprisesConnector(IProject project)
            : base(project)
        {
            _logger = Logger.GetLogger(this, AndroidConstants.ANDROID_LOGGER_NAME);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Accepts exactly "enterprises/{id}" with no further slash, so a policy or device path
        /// such as "enterprises/abc/policies/p1" is rejected. Throws rather than returning null, so
        /// callers can use it purely as a validator.
        /// </summary>
        private string ExtractEnterpriseId(string name)
        {
            var match = Regex.Match(name, "^enterprises/(?<enterpriseId>[^/]+)$");
            // Checks Success first because the group value is empty when the match fails.
            if (!match.Success || String.IsNullOrWhiteSpace(match.Groups["enterpriseId"].Value))
                throw new AndroidDevicesManagementException("The name of the enterprise does not match to the expected format: 'enterprises/{enterpriseId}");

            return match.Groups["enterpriseId"].Value;
        }

        /// <summary>
        /// Creates an enterprise by completing the enterprise signup flow.
        /// </summary>
        /// <param name="signupUrlName">The name of the SignupUrl used to sign up for the enterprise.</param>
        /// <param name="enterpriseToken">The <see cref="SignupUrl"/> to the user after the signup flow is completed.</param>
        /// <param name="default">An <see cref="Enterprise"/> object can be provided in the request body. As of May 2018, only the name and enabledNotificationTypes fields can be set when creating an enterprise.</param>
        /// <returns>The requested enterprise.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="signupUrlName"/> or <paramref name="enterpriseToken"/> not set</exception>
        /// <exception cref="GoogleApiException">If the request is bad, invalid or not authorized.</exception>
        /// <exception cref="T:Exception">If any other unhandled exception has occurred.</exception>
        public virtual Enterprise Create(string signupUrlName, string enterpriseToken, Enterprise @default = null)
        {
            // Whitespace-only values are rejected as if null, so the request never goes out with a
            // blank signup name or token.
            if (string.IsNullOrWhiteSpace(signupUrlName))
                throw new ArgumentNullException(nameof(signupUrlName));

            if (string.IsNullOrWhiteSpace(enterpriseToken))
                throw new ArgumentNullException(nameof(enterpriseToken));

            _logger.Debug($"Creating enterprise in project '{ProjectId}' using signup url name '{signupUrlName}'.");

            // All three values travel as query parameters. The body is optional and only carries
            // the enterprise defaults.
            var queryParameters = new Dictionary<string, object>
            {
                {"projectId", ProjectId},
                {"signupUrlName", signupUrlName},
                {"enterpriseToken", enterpriseToken}
            };
            try
            {
                HttpContent content = null;
                // With no defaults the POST is sent with a null body rather than an empty JSON
                // object.
                if (@default != null)
                {
                    var raw = Newtonsoft.Json.JsonConvert.SerializeObject(@default);
                    content = new StringContent(raw, Encoding.UTF8, "application/json");
                }
                return Post<Enterprise>(BASE_URL + "/enterprises", queryParameters, content);
            }
            catch (Exception e)
            {
                _logger.Error("An error occurs while creating the requested enterprise.", e);
                throw;
            }
        }

        /// <summary>
        /// Deletes an enterprise by name.
        /// </summary>
        /// <param name="name">The name of the enterprise in the form enterprises/{enterpriseId}.</param>
        /// <returns>True if the enterprise has been deleted.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> not set</exception>
        /// <exception cref="InvalidOperationException">Invalid or unexpected response</exception>
        /// <exception cref="AndroidDevicesManagementException"><paramref name="name"/> is not in arecognized value</exception>
        /// <exception cref="GoogleApiException">If the request is bad, invalid or not authorized.</exception>
        /// <exception cref="T:Exception">If any other unhandled exception has occurred.</exception>
        public virtual bool Delete(string name)
        {
            // Checked before ExtractEnterpriseId so that null produces ArgumentNullException
            // instead of a regex failure.
            if (String.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            var enterpriseId = ExtractEnterpriseId(name);

            _logger.Debug($"Deleting enterprise '{enterpriseId}'");

            try
            {
                // The API answers a successful delete with an empty JSON object. Anything else,
                // including a null or non-object reply, yields false rather than an exception.
                var result = Delete<object>(BASE_URL + "/" + name) as Newtonsoft.Json.Linq.JObject;
                return result != null && result.Count == 0;
            }
            catch (GoogleApiException gae) when (gae.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                _logger.Info($"The enterprise '{name}' is no more available for this instance");
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurred while deleting the enterprise '{name}'.", e);
                throw;
            }
        }

        /// <summary>
        /// Gets an enterprise.
        /// </summary>
        /// <param name="name">The name of the enterprise in the form enterprises/{enterpriseId}.</param>
        /// <returns>The requested devices.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> not set</exception>
        /// <exception cref="InvalidOperationException">Invalid or unexpected response</exception>
        /// <exception cref="AndroidDevicesManagementException"><paramref name="name"/> is not in arecognized value</exception>
        /// <exception cref="GoogleApiException">If the request is bad, invalid or not authorized.</exception>
        /// <exception cref="T:Exception">If any other unhandled exception has occurred.</exception>
        public virtual Enterprise Get(string name)
        {
            // Unlike Delete, a 404 or 403 here returns null instead of throwing, so callers must
            // handle a null enterprise.
            if (String.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            // validate the name
            ExtractEnterpriseId(name);

            _logger.Debug($"Getting enterprise '{name}'");

            try
            {
                return Get<Enterprise>(BASE_URL + "/" + name);
            }
            catch (GoogleApiException gae) when (gae.HttpStatusCode == HttpStatusCode.NotFound)
            {
                _logger.Info($"The enterprise '{name}' does not exists.");
                return null;
            }
            catch (GoogleApiException gae) when (gae.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                _logger.Info($"The enterprise '{name}' is no more available for this instance");
                return null;
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurred while getting the enterprise '{name}'.", e);
                throw;
            }
        }

        /// <summary>
        /// Lists the enterprises.
        /// </summary>
        /// <param name="pageSize">The requested page size. The actual page size may be fixed to a min or a max value.</param>
        /// <param name="pageToken">A token identifying a page of results returned by the server. You need to specify pageSize value.</param>
        /// <param name="view">Specifies which parts of the Enterprise resource to return. Only Basic view is supported at this moment.</param>
        /// <returns>Enterprises for the current project.</returns>
        /// <exception cref="GoogleApiException">If the request is bad, invalid or not authorized.</exception>
        /// <exception cref="T:Exception">If any other unhandled exception has occurred.</exception>
        public virtual EnterprisesList List(int? pageSize = null, string pageToken = null, EnterpriseView view = EnterpriseView.Basic)
        {
            _logger.Debug($"Lists the enterprises in project '{ProjectId}'");

            // Null pageSize and pageToken entries are left in the dictionary; how they are emitted
            // depends on the base connector's query building.
            var queryParameters = new Dictionary<string, object>
            {
                {"projectId", ProjectId},
                {"pageSize", pageSize},
                {"pageToken", pageToken},
                {"view", view},
            };
            try
            {
                return Get<EnterprisesList>(BASE_URL + "/enterprises", queryParameters);
            }
            catch (Exception e)
            {
                var message = "An error occurred while listing the enterprises.";
                _logger.Error(message, e);
                throw;
            }
        }

        /// <summary>
        /// Generates a sign-in URL for the Managed Google Play Store. The Organization Admin can use our hosted store to buy managed Google Play apps for their enterprise. The admin can sign in as themselves and authorize payment in an environment with an embedded Google Play Store.
        /// During authorization, an Android Device Provisioning Partner (DPC) API must generate an Enterprise Upgrade URL and embed it in their page so that the Organization Admin can launch the authorization flow. A user can manage only one managed Google Play enterprise.
        /// </summary>
        /// <param name="name">The name of the enterprise in the form enterprises/{enterpriseId} to upgrade to be managed by the EMM.</param>
        /// <param name="request">Request to generate an Enterprise Upgrade URL</param>
        /// <returns>The requested devices.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> not set</exception>
        /// <exception cref="InvalidOperationException">Invalid or unexpected response</exception>
        /// <exception cref="AndroidDevicesManagementException"><paramref name="name"/> is not in arecognized value</exception>
        /// <exception cref="GoogleApiException">If the request is bad, invalid or not authorized.</exception>
        /// <exception cref="T:Exception">If any other unhandled exception has occurred.</exception>
        public virtual GenerateEnterpriseUpgradeUrlResponse GenerateEnterpriseUpgradeUrl(string name, GenerateEnterpriseUpgradeUrlRequest request = default)
        {
            // The name is validated even though only the full name is used in the URL, so
            // malformed names fail before any request.
            if (String.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            var enterpriseId = ExtractEnterpriseId(name);

            _logger.Debug($"Generating enterprise upgrade URL for '{enterpriseId}'.");

            try
            {
                // A null request is replaced by an empty one so the POST always carries a JSON
                // body.
                var raw = Newtonsoft.Json.JsonConvert.SerializeObject(request ?? new GenerateEnterpriseUpgradeUrlRequest());
                var content = new StringContent(raw, Encoding.UTF8, "application/json");

                return Post<GenerateEnterpriseUpgradeUrlResponse>(BASE_URL + "/" + name + ":generateEnterpriseUpgradeUrl", null, content);
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurs while generating enterprise upgrade URL for '{name}'.", e);
                throw;
            }
        }

        /// <summary>
        /// Updates an enterprise.
        /// </summary>
        /// <param name="name">The name of the enterprise in the form enterprises/{enterpriseId}.</param>
        /// <param name="default">The new value of the enterprise</param>
        /// <param name="updateMask">The field mask indicating the fields to update. If not set, all modifiable fields will be modified.</param>
        /// <returns>An enterprise.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> or <paramref name="default"/> not set</exception>
        /// <exception cref="InvalidOperationException">Invalid or unexpected response</exception>
        /// <exception cref="AndroidDevicesManagementException"><paramref name="name"/> is not in arecognized value</exception>
        /// <exception cref="GoogleApiException">If the request is bad, invalid or not authorized.</exception>
        /// <exception cref="T:Exception">If any other unhandled exception has occurred.</exception>
        public virtual Enterprise Patch(string name, Enterprise @default, string updateMask = null)
        {
            // updateMask may be null; per the parameter note, all modifiable fields are then
            // overwritten from the supplied object.
            if (String.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            if (@default == null)
                throw new ArgumentNullException(nameof(@default));

            var enterpriseId = ExtractEnterpriseId(name);

            _logger.Debug($"Updating enterprise '{name}'.");

            var queryParameters = new Dictionary<string, object>
            {
                {"updateMask", updateMask}
            };

            try
            {
                var raw = Newtonsoft.Json.JsonConvert.SerializeObject(@default);
                var content = new StringContent(raw, Encoding.UTF8, "application/json");

                return Patch<Enterprise>(BASE_URL + "/" + name, queryParameters, content);
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurs while updating the enterprise '{name}'.", e);
                throw;
            }
        }
        #endregion
    }
}
