/*
 * Helpers for SignalR hubs that recover the ASP.NET session id of a caller. The static constructor
 * creates the logger and reads the session cookie name from the system.web/sessionState
 * configuration once. GetSessionId then uses that name to pick the session cookie from the hub
 * caller's request cookies.
 */
using System;
using System.Web.Configuration;
using Miletia.Async;
using Miletia.Common.Logging;
using Newtonsoft.Json.Linq;
using SignalR.Hubs;

namespace Miletia.Async
{
    static class Utils
    {
        private readonly static ILogger _logger;

        static Utils()
        {
            _logger = Logger.GetLogger(typeof(Utils), "AsyncRequestEngine");
            SessionStateSection _sessionStateSection = WebConfigurationManager.GetSection("system.web/sessionState") as SessionStateSection;
            // If the section is missing or of another type, the cookie name is left null.
            if (_sessionStateSection != null)
            {
                _sessionCookieName = _sessionStateSection.CookieName;
            }
        }

        private readonly static string _sessionCookieName;

        /// <summary>
        /// Extension method on HubCallerContext that returns the session cookie value, or null when
        /// it cannot be found.
        /// </summary>
        internal static string GetSessionId(this HubCallerContext context)
        {
            var cookies = context.RequestCookies;
            if (cookies != null)
            {
                var cookie = cookies[_sessionCookieName];
                // A missing cookie collection, a missing cookie, or an empty or whitespace-only
                // value all lead to null. The debug log records only that a cookie was found, not
                // its value.
                if (cookie != null && !String.IsNullOrWhiteSpace(cookie.Value))
                {
                    Logger.LogDebug(_logger, "GetSessionId", "session cookie found");
                    return cookie.Value;
                }
            }
            return null;
        }
    }
}
