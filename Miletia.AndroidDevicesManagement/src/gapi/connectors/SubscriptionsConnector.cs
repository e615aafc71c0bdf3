/*
 * Wraps the Pub/Sub REST subscription endpoints of the base Connector for the current project.
 * Get, Create and Delete first run the name through ExtractSubscriptionId, which requires
 * projects/{ProjectId}/subscriptions/{id} with a valid id, so a malformed name throws
 * AndroidDevicesManagementException before any HTTP request. Get turns a 404 into null and Delete
 * turns a 403 into true, while other request failures are logged and rethrown unchanged.
 */
using Google;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Miletia.AndroidDevicesManagement.gapi.models.subscriptions;
using Miletia.AndroidDevicesManagement.gapi.models.topics;
using Miletia.AndroidDevicesManagement.Models;
using Miletia.Common.Logging;

namespace Miletia.AndroidDevicesManagement.gapi.connectors
{
    internal class SubscriptionsConnector : Connector
    {
        #region Constants

        private static string BASE_URL => AndroidConstants.PubSubApiBaseUrl;

        #endregion

        #region Constructors

        private readonly ILogger _logger;

        public SubscriptionsConnector(IProject project)
            : base(project)
        {
            _logger = Logger.GetLogger(this, AndroidConstants.ANDROID_LOGGER_NAME);
        }
        #endregion

        #region Methods

        /// <summary>
        /// An id must be 3 to 255 characters long, begin with a letter, and continue with letters,
        /// digits or - _ . ~ + %. It must also not start with goog. Examples: abc passes, ab is too
        /// short, a/b has a disallowed slash, and googx is rejected by the prefix check.
        /// </summary>
        public bool IsValidId(string subscriptionId)
        {
            return !String.IsNullOrWhiteSpace(subscriptionId)
                   && !subscriptionId.StartsWith("goog")
                   && Regex.IsMatch(subscriptionId, @"^[a-zA-Z][a-zA-Z0-9\-_\.\~\+\%]{2,254}$");
        }

        /// <summary>
        /// The capture takes everything after subscriptions/, slashes included, and relies on
        /// IsValidId to reject those. On a failed match the group value is empty, which IsValidId
        /// also refuses. With ProjectId p, projects/p/subscriptions/abc yields abc, while
        /// projects/q/subscriptions/abc throws.
        /// </summary>
        private string ExtractSubscriptionId(string name)
        {
            var match = Regex.Match(name, $"^projects/{ProjectId}/subscriptions/(?<subscriptionId>.+)$");
            var subscriptionId = match.Groups["subscriptionId"].Value;
            if (!match.Success || !IsValidId(subscriptionId))
                throw new AndroidDevicesManagementException($"The name of the subscription does not match to the expected format: 'projects/{ProjectId}/subscriptions/{{subscriptionId}}");
            return subscriptionId;
        }

        /// <summary>
        /// Returns null when the service answers 404, so callers can test for existence without
        /// catching. Any other failure is logged and rethrown.
        /// </summary>
        public Subscription Get(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            // validate the name
            ExtractSubscriptionId(name);

            _logger.Debug($"Getting subscription '{name}'.");

            try
            {
                return Get<Subscription>(BASE_URL + "/" + name);
            }
            catch (GoogleApiException gae) when (gae.HttpStatusCode == HttpStatusCode.NotFound)
            {
                _logger.Info($"The subscription '{name}' does not exists.");
                return null;
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurred while getting the subscription '{name}'.", e);
                throw;
            }
        }

        /// <summary>
        /// details must not be null, because its Topic is read for the log line before the request
        /// is sent. The subscription is created by a PUT on its full name, with details serialized
        /// as the JSON body.
        /// </summary>
        public Subscription Create(string name, Subscription details)
        {
            if (String.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            // validate the name
            ExtractSubscriptionId(name);

            _logger.Debug($"Creating subscription '{name}' for topic '{details.Topic}'.");

            try
            {
                var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(details));
                return Put<Subscription>(BASE_URL + "/" + name, null, content);
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurred while creating the subscription '{name}'.", e);
                throw;
            }
        }

        /// <summary>
        /// Returns a list of subscriptions on the specified topic.
        /// </summary>
        /// <param name="topic">Topic</param>
        /// <param name="pageSize">Maximum number of subscriptions to return</param>
        /// <param name="pageToken">The value returned by the last ListSubscriptionsResponse; indicates that this is a continuation of a prior call, and that the system should return the next page of data.</param>
        /// <returns>Subscripion list</returns>
        public SubscriptionsList ListForTopic(Topic topic, int? pageSize = null, string pageToken = null)
        {
            // The topic's Name is used as given, without the project-name validation applied to
            // subscription names, to build BASE_URL/{topic.Name}/subscriptions.
            if (topic == null)
                throw new ArgumentNullException(nameof(topic));

            _logger.Debug($"Lists the subscriptions in topic '{topic.Name}'");

            var queryParameters = new Dictionary<string, object>
            {
                {"pageSize", pageSize},
                {"pageToken", pageToken},
            };
            try
            {
                var result = Get<SubscriptionsList>($"{BASE_URL}/{topic.Name}/subscriptions", queryParameters);
                // Builds a debug summary. With two names it reads "2 subscriptions found",
                // followed by each name on its own tab-indented line; with one name the plural s
                // is dropped. Null names print as empty, and a null or empty array gives "No
                // subscriptions found".
                var logText = result.SubscriptionsNames != null && result.SubscriptionsNames.Length > 0
                    ? $"{result.SubscriptionsNames.Length} subscription{(result.SubscriptionsNames.Length == 1 ? "" : "s")} found: {Environment.NewLine}\t{string.Join(Environment.NewLine + "\t", result.SubscriptionsNames.Select((x) => x ?? ""))}"
                    : "No subscriptions found";
                _logger.Debug(logText);
                return result;
            }
            catch (Exception e)
            {
                var message = $"An error occurred while listing the subscriptions names.";
                _logger.Error(message, e);
                throw;
            }
        }

        /// <summary>
        /// Deletes a subscription. All messages retained in the subscription are immediately dropped.
        /// Calls to Pull after deletion will return NOT_FOUND. After a subscription is deleted, a new
        /// one may be created with the same name, but the new one has no association with the old
        /// subscription or its topic unless the same topic is specified.
        /// </summary>
        /// <param name="subscription"></param>
        public virtual bool Delete(string subscription)
        {
            // A response that parses as an empty JSON object counts as deleted, and any other body
            // returns false. A 403 is logged as the subscription being no longer available and
            // also returns true.
            if (string.IsNullOrWhiteSpace(subscription))
                throw new ArgumentNullException(nameof(subscription));

            // validate the name
            var topicId = ExtractSubscriptionId(subscription);

            _logger.Debug($"Deleting subscription '{topicId}'");

            try
            {
                var result = Delete<object>(BASE_URL + "/" + subscription) as Newtonsoft.Json.Linq.JObject;
                return result != null && result.Count == 0;
            }
            catch (GoogleApiException gae) when (gae.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                _logger.Info($"The subscription '{subscription}' is no more available for this instance");
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"An error occurred while deleting the subscription '{subscription}'.", e);
                throw;
            }
        }

        #endregion
    }
}
