using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using Google;
using Newtonsoft.Json.Linq;
using Miletia.AndroidDevicesManagement.gapi.models.policies;
using Miletia.AndroidDevicesManagement.Models;
using Miletia.Common.Logging;

namespace Miletia.AndroidDevicesManagement.gapi.connectors
{
    /// <summary>
    /// Wraps the policy calls of the Android Management API. Policy names are checked with
    /// IsValidPolicyName before any request.
    /// </summary>
    internal class PoliciesConnector : Connector
    {
        #region Constants

        private static string BASE_URL => AndroidConstants.ManagementApiBaseUrl;

        #endregion

        #region Constructors

        private readonly ILogger _logger;

        public PoliciesConnector(IProject project)
            : base(project)
        {
            _logger = Logger.GetLogger(this, AndroidConstants.ANDROID_LOGGER_NAME);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Updates or creates a policy.
        /// Note: By default, fields not set in the new policy are cleared.
        /// </summary>
        /// <param name="name">The name of the policy in the form enterprises/{enterpriseId}/policies/{policyId}.</param>
        /// <param name="default">The new value of the policy.</param>
        /// <param name="updateMask">The field mask indicating the fields to update. If not set, all modifiable fields in the policy will be updated.</param>
        /// <returns>An android policy.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> or <paramref name="default"/> not set</exception>
        /// <exception cref="InvalidOperationException">Invalid or unexpected response</exception>
        /// <exception cref="AndroidDevicesManagementException"><paramref name="name"/> is not in arecognized value</exception>
        /// <exception cref="GoogleApiException">If the request is bad, invalid or not authorized.</exception>
        /// <exception cref="T:Exception">If any other unhandled exception has occurred.</exception>
        public Policy Patch(string name, Policy @default, string updateMask = null)
        {          
            // Null and blank names raise ArgumentNullException; any other malformed name raises
            // ArgumentException, not AndroidDevicesManagementException.
            if (String.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            if (@default == null)
                throw new ArgumentNullException(nameof(@default));

            if (!name.IsValidPolicyName())
                throw new ArgumentException("name is not a valid policy name");

            _logger.Debug($"Updating policy '{name}'.");

            // Fix some settings so that we can fetch all information we need from the device
            CheckReportingSettings(@default);

            // Without an update mask every field missing from the policy is cleared on the server,
            // as the summary notes.
            var queryParameters = new Dictionary<string, object>
            {
                {"updateMask", updateMask}
            };

            try
            {
                var raw = Newtonsoft.Json.JsonConvert.SerializeObject(@default);
                var content = new StringContent(raw, Encoding.UTF8, "application/json");
                
                return Patch<Policy>(BASE_URL + "/" + name, queryParameters, content);
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurred while creating the policy '{name}'.", e);
                throw;
            }
        }

        /// <summary>
        /// Force policy to have some mandatory reporting settings
        /// </summary>
        /// <param name="policy"></param>
        private void CheckReportingSettings(Policy policy)
        {
            // A policy with no reporting section gets an empty one first, so the flag checks below
            // never dereference null.
            if (policy.StatusReportingSettings == null)
            {
                policy.StatusReportingSettings = new StatusReportingSettings();
            }
            if (policy.StatusReportingSettings.NetworkInfoEnabled == false)
            {
                policy.StatusReportingSettings.NetworkInfoEnabled = true;
            }

            if (policy.StatusReportingSettings.SoftwareInfoEnabled == false)
            {
                policy.StatusReportingSettings.SoftwareInfoEnabled = true;
            }

            if (policy.StatusReportingSettings.SystemPropertiesEnabled == false)
            {
                policy.StatusReportingSettings.SystemPropertiesEnabled = true;
            }
        }

        /// <summary>
        /// Gets a policy.
        /// </summary>
        /// <param name="name">The name of the policy in the form enterprises/{enterpriseId}/policies/{policyId}.</param>
        /// <returns>An android policy.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> not set</exception>
        /// <exception cref="InvalidOperationException">Invalid or unexpected response</exception>
        /// <exception cref="AndroidDevicesManagementException"><paramref name="name"/> is not in arecognized value</exception>
        /// <exception cref="GoogleApiException">If the request is bad, invalid or not authorized.</exception>
        /// <exception cref="T:Exception">If any other unhandled exception has occurred.</exception>
        public Policy Get(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            if (!name.IsValidPolicyName())
                throw new ArgumentException("name is not a valid policy name");

            _logger.Debug($"Getting policy '{name}'.");
            try
            {
                return Get<Policy>(BASE_URL + "/" + name);
            }
            catch (GoogleApiException gae) when (gae.HttpStatusCode == HttpStatusCode.NotFound)
            {
                _logger.Info($"The policy '{name}' does not exists.");
                return null;
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurred while getting the policy '{name}'.", e);
                throw;
            }
        }

        /// <summary>
        /// Deletes a policy. This operation is only permitted if no devices are currently referencing the policy.
        /// </summary>
        /// <param name="name">The name of the policy in the form enterprises/{enterpriseId}/policies/{policyId}.</param>
        /// <returns>True if the policy has been deleted.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> not set</exception>
        /// <exception cref="InvalidOperationException">Invalid or unexpected response</exception>
        /// <exception cref="AndroidDevicesManagementException"><paramref name="name"/> is not in arecognized value</exception>
        /// <exception cref="GoogleApiException">If the request is bad, invalid or not authorized.</exception>
        /// <exception cref="T:Exception">If any other unhandled exception has occurred.</exception>
        public virtual bool Delete(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            if (!name.IsValidPolicyName())
                throw new ArgumentException("name is not a valid policy name");

            _logger.Debug($"Deleting policy '{name}'");

            try
            {
                // An empty JSON object signals success. Unlike the enterprise delete, a 403 here
                // is not swallowed and is rethrown.
                var result = Delete<object>(BASE_URL + "/" + name) as JObject;
                return result != null && result.Count == 0;
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurred while deleting the policy '{name}'.", e);
                throw;
            }
        }
        #endregion
    }
}
