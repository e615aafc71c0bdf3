/*
 * Wraps the Pub/Sub REST topic endpoints of the base Connector for the current project. Get,
 * Create and Delete accept only names of the form projects/{ProjectId}/topics/{id}, checked by
 * ExtractTopicId before any request, so a malformed name throws AndroidDevicesManagementException
 * without touching the network. Get maps a 404 to null and Delete maps a 403 to true; all other
 * request failures are logged and rethrown.
 */
using Google;
using System;
using System.Net;
using System.Text.RegularExpressions;
using Miletia.AndroidDevicesManagement.gapi.models.topics;
using Miletia.AndroidDevicesManagement.Models;
using Miletia.Common.Logging;

namespace Miletia.AndroidDevicesManagement.gapi.connectors
{
    internal class TopicsConnector : Connector
    {
        #region Constants

        private static string BASE_URL => AndroidConstants.PubSubApiBaseUrl;

        #endregion

        #region Constructors

        private readonly ILogger _logger;

        public TopicsConnector(IProject project)
            : base(project)
        {
            _logger = Logger.GetLogger(this, AndroidConstants.ANDROID_LOGGER_NAME);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Applies the same rules as the subscription id check: 3 to 255 characters, a letter
        /// first, and no goog prefix.
        /// </summary>
        private bool IsValidId(string topicId)
        {
            // https://cloud.google.com/pubsub/docs/overview
            return !String.IsNullOrWhiteSpace(topicId)
                   && !topicId.StartsWith("goog")
                   && Regex.IsMatch(topicId, @"^[a-zA-Z][a-zA-Z0-9\-_\.\~\+\%]{2,254}$");
        }

        /// <summary>
        /// With ProjectId p, projects/p/topics/events returns events. A trailing part containing a
        /// slash, such as events/x, passes the regex but fails IsValidId. A failed match leaves the
        /// group empty, which is also rejected.
        /// </summary>
        private string ExtractTopicId(string name)
        {
            var match = Regex.Match(name, $"^projects/{ProjectId}/topics/(?<topicId>.+)$");
            var topicId = match.Groups["topicId"].Value;
            if (!match.Success || !IsValidId(topicId))
                throw new AndroidDevicesManagementException($"The name of the topic does not match to the expected format: 'projects/{ProjectId}/topics/{{topicId}}");
            return topicId;
        }

        /// <summary>
        /// A missing topic (404) yields null rather than an exception.
        /// </summary>
        public Topic Get(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            // validate the name
            ExtractTopicId(name);

            _logger.Debug($"Getting topic '{name}'.");

            try
            {
                return Get<Topic>(BASE_URL + "/" + name);
            }
            catch (GoogleApiException gae) when (gae.HttpStatusCode == HttpStatusCode.NotFound)
            {
                _logger.Info($"The topic '{name}' does not exists.");
                return null;
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurred while getting the topic '{name}'.", e);
                throw;
            }
        }

        public Topic Create(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            // validate the name
            ExtractTopicId(name);

            _logger.Debug($"Creating topic '{name}'.");

            try
            {
                // The topic is created by a PUT on its full name, with no content argument.
                return Put<Topic>(BASE_URL + "/" + name);
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurred while creating the topic '{name}'.", e);
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the response is an empty JSON object or the service answers 403.
        /// The 403 case is logged as the topic no longer being available.
        /// </summary>
        public virtual bool Delete(string topic)
        {
            if (string.IsNullOrWhiteSpace(topic))
                throw new ArgumentNullException(nameof(topic));

            // validate the name
            var topicId = ExtractTopicId(topic);

            _logger.Debug($"Deleting topic '{topicId}'");

            try
            {
                var result = Delete<object>(BASE_URL + "/" + topic) as Newtonsoft.Json.Linq.JObject;
                return result != null && result.Count == 0;
            }
            catch (GoogleApiException gae) when (gae.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                _logger.Info($"The topic '{topic}' is no more available for this instance");
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurred while deleting the topic '{topic}'.", e);
                throw;
            }
        }

        #endregion
    }
}
