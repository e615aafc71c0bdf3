/*
 * Extension and helper methods for ASP.NET requests: resolving a device Guid from the URL, the
 * referrer or request parameters, detecting single-device views and AJAX calls, and forcing a
 * logout. GetDeviceGuid prefers the referrer's path over the request's own URL. When the path
 * segment after /Device/ is not a Guid, it falls back to the g, m, i and h parameters that
 * GetUrlParams collects, and resolves MAC, IP or hostname values to an agent through the DAO
 * layer. ForceLogout first tears down the server session and its cookie, then signs out of forms
 * authentication and replaces the current user with an anonymous principal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using Miletia.Common.Logging;
using Miletia.Dao;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Utils;

namespace Miletia.Controllers.Web.Common
{
    public static class WebUtils
    {
        public const string PARAM_GUID = "g";
        public const string PARAM_IP_ADDRESS = "i";
        public const string PARAM_MAC_ADDRESS = "m";
        public const string PARAM_HOSTNAME = "h";

        /// <summary>
        /// Returns Guid.Empty when nothing resolves. The DAO fallback is skipped when
        /// daoTransaction is null.
        /// </summary>
        public static Guid GetDeviceGuid(this HttpRequestBase httpRequest, DaoTransaction daoTransaction)
        {
            var result = Guid.Empty;

            var uri = httpRequest.Url;
            // The referrer is checked first so that a generic request issued from a device page
            // still resolves to that page's device.
            if (httpRequest.UrlReferrer != null)
            {
                uri = httpRequest.UrlReferrer;
            }

            if (uri != null && !string.IsNullOrEmpty(uri.LocalPath) && uri.LocalPath.StartsWith("/Device/"))
            {
                //the identifier is right after '/Device/'
                var start = 8;
                // Start 8 is the length of "/Device/". For "/Device/abc/Edit", end is 11 and the
                // substring is "abc"; for "/Device/abc", no slash follows, so end becomes the path
                // length.
                var end = uri.LocalPath.IndexOf("/", start, StringComparison.InvariantCulture);
                if (end == -1)
                {
                    end = uri.LocalPath.Length;
                }

                result = ConvertToGuid(uri.LocalPath.Substring(start, end - start));

                // Runs only when the path segment is not a Guid. The loop stops at the first
                // parameter that yields a non-empty Guid; a value that fails to resolve leaves
                // result empty and moves on to the next key.
                if (result == Guid.Empty && daoTransaction != null)
                {
                    var paramsFromUrl = GetUrlParams(httpRequest);

                    foreach (var param in paramsFromUrl)
                    {
                        switch (param.Key)
                        {
                            case PARAM_GUID:
                                result = ConvertToGuid(param.Value);
                                break;
                            case PARAM_MAC_ADDRESS:
                                result = GetAgentIdentifierFromMac(daoTransaction, param.Value);
                                break;
                            case PARAM_IP_ADDRESS:
                                result = GetAgentIdentifierFromIpAddress(daoTransaction, param.Value);
                                break;
                            case PARAM_HOSTNAME:
                                result = GetAgentIdentifierFromHostname(daoTransaction, param.Value);
                                break;
                        }

                        if (result != Guid.Empty)
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                // Outside a /Device/ path, only the g parameter is used, and the MAC, IP and
                // hostname lookups are never tried.
                result = ConvertToGuid(httpRequest.Params.Get(PARAM_GUID));
            }

            return result;
        }

        /// <summary>
        /// Null or empty input gives Guid.Empty. TryParse sets result to Guid.Empty when parsing
        /// fails, so a malformed string also yields Guid.Empty rather than throwing.
        /// </summary>
        public static Guid ConvertToGuid(this string guid)
        {
            var result = Guid.Empty;
            if (!string.IsNullOrEmpty(guid))
            {
                //guid can contain parameters (e.g.: identifier?Cerberus=1)
                Guid.TryParse(guid.Split('?')[0], out result);
            }

            return result;
        }

        /// <summary>
        /// Looks only at the referrer, not at the request's own URL. A null request is logged and
        /// reported as false.
        /// </summary>
        public static bool IsSingleView(this HttpRequestBase request)
        {
            var result = false;

            if (request != null)
            {
                //The url referrer guarantees that we can use a generic request and still know if the request was done from a single view
                result = IsSingleView(request.UrlReferrer);
            }
            else
            {
                var logger = Logger.GetLogger();
                logger.Error("Can't check if the request comes from the single view because the request is null.");
            }

            return result;
        }

        /// <summary>
        /// A null URI or empty path is logged as an error and reported as false, so requests
        /// without a referrer never count as single view.
        /// </summary>
        private static bool IsSingleView(Uri uri)
        {
            var result = false;

            if (uri != null && !string.IsNullOrEmpty(uri.LocalPath))
            {
                result = uri.LocalPath.StartsWith("/Device/");
            }
            else
            {
                var logger = Logger.GetLogger();
                logger.Error("Can't get the LocalPath from the URI");
            }

            return result;
        }

        /// <summary>
        /// Each key is added at most once and only when its value is non-empty, so the returned
        /// dictionary can be empty but never holds blank values.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> GetUrlParams(HttpRequestBase request)
        {
            IDictionary<string, string> result = new Dictionary<string, string>();

            if (request != null)
            {
                var requestParams = request.Params;

                if (requestParams.Count > 0)
                {
                    var guid = requestParams[PARAM_GUID];
                    if (!string.IsNullOrEmpty(guid))
                    {
                        result.Add(PARAM_GUID, guid);
                    }

                    var macAddress = requestParams[PARAM_MAC_ADDRESS];
                    if (!string.IsNullOrEmpty(macAddress))
                    {
                        result.Add(PARAM_MAC_ADDRESS, macAddress);
                    }

                    var ipAddress = requestParams[PARAM_IP_ADDRESS];
                    if (!string.IsNullOrEmpty(ipAddress))
                    {
                        result.Add(PARAM_IP_ADDRESS, ipAddress);
                    }

                    var hostname = requestParams[PARAM_HOSTNAME];
                    if (!string.IsNullOrEmpty(hostname))
                    {
                        result.Add(PARAM_HOSTNAME, hostname);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// When several agents share the address, the first one returned wins; no match gives
        /// Guid.Empty. The IP, MAC and hostname helpers below behave the same way, each creating
        /// its own DaoFactory.
        /// </summary>
        private static Guid GetAgentIdentifierFromIpAddress(DaoTransaction transaction, string ipAddress)
        {
            var agents = new DaoFactory().CreateDaoAgent(transaction).GetByIpAddress(ipAddress);
            if (agents.Count > 0)
            {
                return agents[0].AgentIdentifier;
            }

            return Guid.Empty;
        }

        private static Guid GetAgentIdentifierFromMac(DaoTransaction transaction, string mac)
        {
            var agents = new DaoFactory().CreateDaoAgent(transaction).GetByMac(mac);
            if (agents.Count > 0)
            {
                return agents[0].AgentIdentifier;
            }

            return Guid.Empty;
        }

        private static Guid GetAgentIdentifierFromHostname(DaoTransaction transaction, string hostname)
        {
            var agents = new DaoFactory().CreateDaoAgent(transaction).GetByHostname(hostname);
            if (agents.Count > 0)
            {
                return agents[0].AgentIdentifier;
            }

            return Guid.Empty;
        }

        /// <summary>
        /// True when any one of four signals holds: an isAjax parameter with any value, a POST to a
        /// WebForms Page that is not a postback, or X-Requested-With equal to XMLHttpRequest in the
        /// request collections or in the headers. A null context gives false.
        /// </summary>
        internal static bool IsAjaxRequest(this HttpContextBase httpContext)
        {
            var result = false;
            if (httpContext != null)
            {
                var request = httpContext.Request;
                result = request["isAjax"] != null ||
                         (request.HttpMethod.Equals("post", StringComparison.InvariantCultureIgnoreCase) &&
                          httpContext.Handler is Page && !((Page) httpContext.Handler).IsPostBack) ||
                         request["X-Requested-With"] == "XMLHttpRequest" ||
                         (request.Headers != null && request.Headers["X-Requested-With"] == "XMLHttpRequest");
            }

            return result;
        }

        /// <summary>
        /// Removal from the session manager happens before the cookie value is cleared, because
        /// both Remove calls are keyed on that value.
        /// </summary>
        private static void RemoveSession(HttpContextBase httpContext)
        {
            var sessionCookie = httpContext?.GetSessionCookie();
            if (sessionCookie != null)
            {
                //remove session
                var sessionManager = SessionManager.Instance;
                if (!string.IsNullOrWhiteSpace(httpContext.User.Identity.Name))
                {
                    sessionManager.Remove(httpContext.User.Identity.Name, sessionCookie.Value);
                }
                else if (sessionManager.GetUser(sessionCookie.Value) is { } user)
                {
                    sessionManager.Remove(user, sessionCookie.Value);
                }

                httpContext.Session?.Abandon();

                sessionCookie.Value = null;
                // A past expiry date makes the browser delete the cookie once the response sets
                // it.
                sessionCookie.Expires = DateTime.Now.AddYears(-1);
                httpContext.Response.SetCookie(sessionCookie);
            }
        }

        private static void RemoveAuthentication(HttpContextBase httpContext)
        {
            if (httpContext != null)
            {
                // SignOut alone does not update the cookie taken from the request, so the code
                // below also expires that cookie and writes it back to the response.
                FormsAuthentication.SignOut();

                var authenticationCookie = httpContext.Request.Cookies[FormsAuthentication.FormsCookieName];

                if (authenticationCookie != null)
                {
                    authenticationCookie.Value = null;
                    authenticationCookie.Expires = DateTime.Now.AddYears(-1);
                    httpContext.Response.SetCookie(authenticationCookie);
                }

                // An identity with an empty name makes later code in this same request see no user
                // name.
                var identity = new GenericIdentity(string.Empty);
                httpContext.User = new GenericPrincipal(identity, null);
            }
        }

        /// <summary>
        /// The order matters: RemoveSession reads User.Identity.Name, which RemoveAuthentication
        /// resets to empty. Reversing the two calls would force the session lookup through GetUser
        /// instead.
        /// </summary>
        internal static void ForceLogout(HttpContextBase httpContext)
        {
            RemoveSession(httpContext);
            RemoveAuthentication(httpContext);
        }
    }
}
