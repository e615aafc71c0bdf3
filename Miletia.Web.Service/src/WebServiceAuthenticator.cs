/*
 * Checks HTTP Basic credentials for WCF web operations. The Authorization header is decoded into a
 * user name and password, which Authenticator then checks. Every failure goes through
 * AccessDenied, which sets 401. A 401 response then also gets a WWW-Authenticate challenge so that
 * clients can retry with credentials. By the time callers read the boolean result, the response
 * status has already been set.
 */
using System;
using System.IdentityModel.Selectors;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Net;

using Miletia.Common.Manager.Authentication;

using System.ServiceModel.Web;
using System.ServiceModel.Security;

using Miletia.Common.Logging;

namespace Miletia.Web.Service
{
    public class WebServiceAuthenticator
    {
        /// <summary>
        /// Authenticate Web requests with Basic Auth
        /// Sets response Status code if Authorization fails
        /// </summary>
        /// <param name="context"></param>
        /// <returns>True on success, False otherwise </returns>
        public bool AuthenticateRequest(WebOperationContext context)
        {
            bool auth = false;
            Logger.GetLogger(this).Debug("AuthenticateRequest");

            // A missing or empty header fails at once, and auth stays false.
            if (String.IsNullOrEmpty(context.IncomingRequest.Headers.Get("Authorization")))
            {
                AccessDenied(context.OutgoingResponse);
            }
            else
            {
                string authHeader = context.IncomingRequest.Headers.Get("Authorization");
                AuthenticationUser userAuth = DecodeBasic(authHeader);
                // Null means the header lacked "Basic" or had no colon after decoding.
                if (userAuth == null)
                {
                    auth = AccessDenied(context.OutgoingResponse);
                }
                else
                {
                    Logger.GetLogger(this).Debug("Login : {0}",userAuth.Username);
                    // Only the IsAuthenticated flag of the result is used.
                    auth = Authenticator.Authenticate(userAuth).IsAuthenticated;
                    Logger.GetLogger(this).Debug("Authentication : {0}", auth);
                    if (!auth)
                    {
                        auth = AccessDenied(context.OutgoingResponse);
                    }
                }
            }
            // Tests the status instead of auth, so every path through AccessDenied gets the
            // challenge.
            if (context.OutgoingResponse.StatusCode == HttpStatusCode.Unauthorized)
            {
                Logger.GetLogger(this).Warn("Unauthorized");
                // Produces the value BASIC Realm="Custom auth".
                string authenticateHeader = string.Format(CultureInfo.InvariantCulture, "BASIC Realm=\"{0}\"", "Custom auth");
                context.OutgoingResponse.Headers.Add("WWW-Authenticate", authenticateHeader);
            }

            return auth;
        }

        /// <summary>
        /// Set Status Code to 401 and description text
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private bool AccessDenied(OutgoingWebResponseContext response)
        {
            Logger.GetLogger(this).Warn("Access Denied");
            response.StatusCode = HttpStatusCode.Unauthorized;
            response.StatusDescription = "Access Denied";
            // Always false, so that callers can assign the result straight to auth.
            return false;
        }

        /// <summary>
        /// Decode Basic header authorization
        /// </summary>
        /// <param name="headerBasic">Encoded Header</param>
        /// <returns>Username and password in clair</returns>
        public AuthenticationUser DecodeBasic(string headerBasic) {
            Logger.GetLogger(this).Debug("DecodeBasic");
            AuthenticationUser user = null;
            // A header without "Basic" yields null, which the caller treats as denied.
            if (headerBasic.Contains("Basic"))
            {
                headerBasic = headerBasic.Replace("Basic ", "");
                // An invalid base64 payload makes Convert throw FormatException out of this
                // method.
                headerBasic = DecodeBase64String(headerBasic);
                // Splits at the first colon only, so a password may contain colons: "ann:a:b"
                // gives user "ann" and password "a:b".
                string[] credentials = headerBasic.Split(new[] { ':' }, 2);
                // Decoded text without any colon gives a single part and leaves user null.
                if (credentials.Length == 2)
                {
                    user = new AuthenticationUser();
                    user.Username = credentials[0];
                    user.Password = credentials[1];
                }
            }
            Logger.GetLogger(this).Debug("End DecodeBasic");
            return user;
        }

        /// <summary>
        /// Decode 64 base encoded string
        /// </summary>
        /// <param name="encodedData"></param>
        /// <returns></returns>
        public static string DecodeBase64String(string encodedData)
        {
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            // Bytes above 127 decode as '?' under ASCII, so such characters in names or passwords
            // reach Authenticator altered.
            return System.Text.Encoding.ASCII.GetString(encodedDataAsBytes);
        }
    }
}
