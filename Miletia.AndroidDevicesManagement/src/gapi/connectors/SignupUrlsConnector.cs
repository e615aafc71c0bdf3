using System;
using System.Collections.Generic;
using Miletia.AndroidDevicesManagement.gapi.models.signupurls;
using Miletia.AndroidDevicesManagement.Models;
using Miletia.Common.Logging;

namespace Miletia.AndroidDevicesManagement.gapi.connectors
{
    /// <summary>
    /// Creates signup URLs used to start the enterprise enrollment flow for the connector's
    /// project.
    /// </summary>
    internal class SignupUrlsConnector : Connector
    {
        #region Constants

        private static string BASE_URL => AndroidConstants.ManagementApiBaseUrl;

        #endregion

        #region Constructors

        private readonly ILogger _logger;

        public SignupUrlsConnector(IProject project)
            : base(project)
        {
            _logger = Logger.GetLogger(this, AndroidConstants.ANDROID_LOGGER_NAME);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates a SignupUrl using information provided by the API and the AndroidManagement configuration of the project
        /// </summary>
        /// <param name="callbackUrl">The callback URL that the admin will be redirected to after successfully creating an enterprise.</param>
        /// <param name="userEmail">The admin user email to be authorized.</param>
        /// <returns>A SignupUrl.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="callbackUrl"/> not set</exception>
        /// <exception cref="InvalidOperationException">Invalid or unexpected response</exception>
        /// <exception cref="GoogleApiException">If the request is bad, invalid or not authorized.</exception>
        /// <exception cref="T:Exception">If any other unhandled exception has occurred.</exception>
        public virtual SignupUrl Create(Uri callbackUrl, string userEmail)
        {
            if (callbackUrl == null)
                throw new ArgumentNullException(nameof(callbackUrl));

            _logger.Debug($"Creating signup URL in project '{ProjectId}' redirecting to {callbackUrl}");

            // callbackUrl is passed as a Uri object and relies on the base connector to format it.
            // A null userEmail is not checked and is passed on as is.
            var queryParameters = new Dictionary<string, object>
            {
                {"projectId", ProjectId},
                {"callbackUrl", callbackUrl},
                {"adminEmail", userEmail},
            };
            try
            {
                // Every argument goes in the query string, so the POST has no body.
                return Post<SignupUrl>(BASE_URL + "/signupUrls", queryParameters);
            }
            catch (Exception e)
            {
                _logger.Error("An error occurs while creating a signup URL.", e);
                throw;
            }
        }

        #endregion
    }
}
