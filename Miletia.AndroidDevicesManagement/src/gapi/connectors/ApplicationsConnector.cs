/*
 * Fetches one application's details for an enterprise through the inherited Connector Get helper,
 * optionally localized. Get first checks its inputs, then builds the resource path and adds a
 * languageCode query parameter only when a code is given. A 404 from the API becomes a null
 * result, while every other failure is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Miletia.AndroidDevicesManagement.gapi.models.applications;
using Miletia.AndroidDevicesManagement.Models;
using Application = Miletia.AndroidDevicesManagement.gapi.models.applications.Application;
using Miletia.Common.Logging;
using System.Net.Http;

namespace Miletia.AndroidDevicesManagement.gapi.connectors
{
    class ApplicationsConnector : Connector
    {
        private static string BASE_URL => AndroidConstants.ManagementApiBaseUrl;

        private readonly ILogger _logger;

        public ApplicationsConnector(IProject project)
            : base(project)
        {
            _logger = Logger.GetLogger(this, AndroidConstants.ANDROID_LOGGER_NAME);
        }

        /// <summary>
        /// Gets info about an application.
        /// </summary>
        /// <param name="enterpriseName">The enterprise in which the application is managed</param>
        /// <param name="packageName">The application</param>
        public Application Get(string enterpriseName, string packageName, string languageCode = null)
        {
            // Whitespace-only names are rejected like null ones, with ArgumentNullException in
            // both cases.
            if (string.IsNullOrWhiteSpace(enterpriseName))
                throw new ArgumentNullException(nameof(enterpriseName));
            if (string.IsNullOrWhiteSpace(packageName))
                throw new ArgumentNullException(nameof(packageName));

            // Example: enterpriseName "enterprises/abc" and packageName "com.example.app" give
            // "enterprises/abc/applications/com.example.app", which is then appended to the base
            // URL.
            String resource = $"{enterpriseName}/applications/{packageName}";

            _logger.Debug($"Getting application '{resource}'.");

            // Stays null when languageCode is null, empty or whitespace, so no extra parameter is
            // sent in those cases.
            IDictionary<String, Object> additionalParameters = null;

            if (!String.IsNullOrWhiteSpace(languageCode))
            {
                additionalParameters = new Dictionary<String, Object>
                {
                    {"languageCode", languageCode }
                };
            }

            try
            {
                return Get<Application>($"{BASE_URL}/{resource}", additionalParameters);
            }
            catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
            {
                // A missing application is an expected outcome here, so callers must check the
                // result for null rather than catch an exception.
                _logger.Info($"The application '{resource}' does not exists.");
                return null;
            }
            catch (Exception ex)
            {
                // Any other error is logged with the resource and rethrown with a bare throw,
                // which keeps the original stack trace.
                _logger.Error($"An error occurred while getting the application '{resource}'.", ex);
                throw;
            }
        }
    }
}
