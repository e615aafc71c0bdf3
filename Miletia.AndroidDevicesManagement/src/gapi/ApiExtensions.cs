/*
 * Validates and parses resource-name strings, and appends query parameters to a UriBuilder. Each
 * resource kind has a pair of methods built on the same anchored pattern. The IsValid… method
 * returns false for blank or mismatching names. The Extract… method returns the captured id, or
 * throws AndroidDevicesManagementException if the name doesn't match. Both public query helpers
 * funnel into the private AddQueryParameter, which re-parses the builder's current query, adds one
 * value and writes the whole query back, so calls can be chained on the same builder.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.AndroidDevicesManagement.gapi
{
    internal static class ApiExtensions
    {
        private static readonly ILogger _logger = Logger.GetLogger(typeof(ApiExtensions), AndroidConstants.ANDROID_LOGGER_NAME);

        /// <summary>
        /// Anchored at both ends, and the id excludes "/": "enterprises/abc" yields "abc", while
        /// "enterprises/abc/policies/x" does not match.
        /// </summary>
        private static readonly String EnterpriseNamePattern = "^enterprises/(?<enterpriseId>[^/]+)$";
        /// <summary>
        /// Only the trailing id is captured, and ".+" lets it contain slashes:
        /// "enterprises/e1/policies/p/q" yields "p/q". The enterprise segment is required but not
        /// returned.
        /// </summary>
        private static readonly String PolicyNamePattern = "^enterprises/[^/]+/policies/(?<policyId>.+)$";
        private static readonly String EnrollmentTokenNamePattern = "^enterprises/[^/]+/enrollmentTokens/(?<enrollmentTokenId>.+)$";
        /// <summary>
        /// Unlike the other patterns, topic names start with "projects/" rather than
        /// "enterprises/".
        /// </summary>
        private static readonly String TopicNamePattern = "^projects/[^/]+/topics/(?<topicId>.+)$";
        private static readonly String DeviceNamePattern = "^enterprises/[^/]+/devices/(?<deviceId>.+)$";

        public static bool IsValidEnterpriseName(this String name)
        {
            // Null, empty or whitespace names return false before the pattern is tried.
            return !String.IsNullOrWhiteSpace(name) && name.IsMatchingRegex(EnterpriseNamePattern);
        }

        public static String ExtractEnterpriseId(this String name)
        {
            String enterpriseId;
            // There is no blank check before matching here, so a null name makes Regex.Match throw
            // ArgumentNullException instead of the domain exception.
            var match = Regex.Match(name, EnterpriseNamePattern);
            // The assignment runs only when the match succeeded, because of short-circuit
            // evaluation. A whitespace id is rejected too: "enterprises/ " matches the pattern but
            // throws.
            if (!match.Success || String.IsNullOrWhiteSpace(enterpriseId = match.Groups["enterpriseId"].Value))
            {
                throw new AndroidDevicesManagementException(
                    "The name of the enterprise does not match to the expected format: 'enterprises/{enterpriseId}");
            }
            return enterpriseId;
        }

        public static bool IsValidPolicyName(this String name)
        {
            return !String.IsNullOrWhiteSpace(name) && name.IsMatchingRegex(PolicyNamePattern);
        }

        public static String ExtractPolicyId(this String name)
        {
            String policyId;
            var match = Regex.Match(name, PolicyNamePattern);
            if (!match.Success || String.IsNullOrWhiteSpace(policyId = match.Groups["policyId"].Value))
            {
                throw new AndroidDevicesManagementException(
                    "The name of the policy does not match to the expected format: 'enterprises/{enterpriseId}/policies/{policyId}");
            }
            return policyId;
        }

        public static bool IsValidEnrollmentTokenName(this String name)
        {
            return !String.IsNullOrWhiteSpace(name) && name.IsMatchingRegex(EnrollmentTokenNamePattern);
        }

        public static String ExtractEnrollmentTokenId(this String name)
        {
            String enrollmentTokenId;
            var match = Regex.Match(name, EnrollmentTokenNamePattern);
            if (!match.Success || String.IsNullOrWhiteSpace(enrollmentTokenId = match.Groups["enrollmentTokenId"].Value))
            {
                throw new AndroidDevicesManagementException(
                    "The name of the enrollment token does not match to the expected format: 'enterprises/{enterpriseId}/enrollmentTokens/{enrollmentTokenId}");
            }
            return enrollmentTokenId;
        }

        public static bool IsValidTopicName(this String name)
        {
            return !String.IsNullOrWhiteSpace(name) && name.IsMatchingRegex(TopicNamePattern);
        }

        public static String ExtractTopicId(this String name)
        {
            String topicId;
            var match = Regex.Match(name, TopicNamePattern);
            if (!match.Success || String.IsNullOrWhiteSpace(topicId = match.Groups["topicId"].Value))
            {
                throw new AndroidDevicesManagementException(
                    "The name of the topic does not match to the expected format: 'project/{projectId}/topics/{topicId}");
            }
            return topicId;
        }

        public static bool IsValidDeviceName(this String name)
        {
            return !String.IsNullOrWhiteSpace(name) && name.IsMatchingRegex(DeviceNamePattern);
        }

        public static String ExtractDeviceId(this String name)
        {
            String deviceId;
            var match = Regex.Match(name, DeviceNamePattern);
            if (!match.Success || String.IsNullOrWhiteSpace(deviceId = match.Groups["deviceId"].Value))
            {
                throw new AndroidDevicesManagementException(
                    "The name of the device does not match to the expected format: 'enterprises/{enterpriseId}/devices/{deviceId}");
            }
            return deviceId;
        }

        /// <summary>
        /// type decides how the value is turned into text. The generic overload passes the static
        /// type T, and AddQueryParameters passes each value's runtime type.
        /// </summary>
        private static UriBuilder AddQueryParameter(
            this UriBuilder uriBuilder,
            String name,
            Object value,
            Type type)
        {
            if (uriBuilder == null)
            {
                throw new ArgumentNullException(nameof(uriBuilder));
            }
            if (String.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }
            
            // The existing query is parsed into a collection, so parameters added earlier survive.
            // The collection's ToString URL-encodes names and values when the query is written
            // back.
            var queryParameters = HttpUtility.ParseQueryString(uriBuilder.Query);
            
            // A null value also takes this branch, through the cast. Adding a name that is already
            // present adds a second value, so "a=1" then "a=2" gives "a=1&a=2".
            if (value == null || value is String)
            {
                queryParameters.Add(name, (String) value);
            }
            else if (type.IsEnum)
            {
                // Enums go through JToken.FromObject, so any Newtonsoft converter declared on the
                // enum type decides the text. Without one, the underlying number is written.
                // JValue.ToString yields the bare value without JSON quotes.
                queryParameters.Add(name, JToken.FromObject((Enum) value).ToString());
            }
            else
            {
                // Plain ToString uses the current culture, so doubles and dates may be formatted
                // differently on different machines.
                queryParameters.Add(name, value.ToString());
            }
            
            uriBuilder.Query = queryParameters.ToString();
            
            return uriBuilder;
        }
        
        /// <summary>
        /// typeof(T) is the compile-time type: an enum passed as T = Object is not recognised as an
        /// enum and falls back to ToString.
        /// </summary>
        public static UriBuilder AddQueryParameter<T>(this UriBuilder uriBuilder, String name, T value)
        {
            return AddQueryParameter(uriBuilder, name, value, typeof(T));
        }

        public static UriBuilder AddQueryParameters<T>(
            this UriBuilder uriBuilder,
            IDictionary<String, T> queryParameters)
        {
            if (uriBuilder == null)
            {
                throw new ArgumentNullException(nameof(uriBuilder));
            }
            if (queryParameters != null)
            {
                foreach (var key in queryParameters.Keys)
                {
                    if (queryParameters.ContainsKey(key))
                    {
                        var value = queryParameters[key];
                        // Null entries are skipped entirely, unlike the single-value overload,
                        // which adds them.
                        if (value != null)
                        {
                            // The runtime type is used, so enum values stored in a dictionary of
                            // Object still take the enum branch.
                            var type = value.GetType();
                            uriBuilder = uriBuilder.AddQueryParameter(key, value, type);
                        }
                    }
                }
            }
            return uriBuilder;
        }
    }
}
