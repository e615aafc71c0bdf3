/*
 * Rewrites incoming request paths so that every call below the application root, except calls
 * aimed at the SOAP service, reaches the REST service file. The rest of the original path is
 * passed on as path info for the WCF URI templates. The rewrite handler is hooked to BeginRequest
 * when the application registers the module. On each request it also removes the Server header and
 * initializes the DAO helper before rewriting. Basic header decoding is exposed as public helpers.
 */
using System;
using System.Web;
using Miletia.ReportingEngine;
using Miletia.Common.Logging;
using Miletia.Dao;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using Miletia.Manager.Common.Models;
using Miletia.Web.Service.Soap;

namespace Miletia.Web.Service.Rest
{
    /// <summary>
    /// Module that redirects all domainroot/*"Service" except SoapWebService.svc
    /// To RestWebService.svc
    /// Needed in web.config
    /// </summary>
    public class RestRedirectionModule : IHttpModule
    {
        public RestRedirectionModule()
        { }

        public void Init(HttpApplication application)
        {
            // Subscribed once per HttpApplication instance, so the handler runs for every request
            // that instance serves.
            application.BeginRequest += (new EventHandler((o, e) =>
            {
                var app = HttpContext.Current;
                // Removed from every response, including requests that are not rewritten.
                app.Response.Headers.Remove("Server");

                // Runs before the path check, so DAO setup happens for SOAP requests too.
                DaoHelper.InitializeHelper();

                string currentPath = app.Request.AppRelativeCurrentExecutionFilePath.ToLower();
                // App-relative paths begin with "~/", so the first slash is normally at index 1.
                int index = currentPath.IndexOf('/');
                // Compared in lower case on both sides, so any casing of the SOAP service path is
                // left alone.
                if (index > 0 && !currentPath.Contains(SoapWebService.Service.ToLower()))
                {
                    // For "~/users.xml" this builds "~/Rest/RestWebService.svc".
                    string service = currentPath.Substring(0, index + 1) + RestWebService.Service;

                    // Keeps everything from the first slash on, so "~/users.xml" gives path info
                    // "/users.xml", which the template "{entity}s.{format}" then matches.
                    string choice = currentPath.Substring(index, currentPath.Length - index);
                    // A request for the root "~/" would leave path info "/", so it is emptied.
                    choice = choice.Equals("/") ? "" : choice;
                    // Passes the original query string along, so parameters such as template=
                    // still bind.
                    app.RewritePath(service, choice, app.Request.QueryString.ToString(), true);
                }
            }));
        }

        private void AuthenticateRequest(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            if (String.IsNullOrEmpty(application.Request.Headers["Authorization"]))
            {
                AccessDenied(application);
            }
            else
            {
                AccessRestricted(application);
            }
        }

        /// <summary>
        /// Need this because Web services do not redirect to Restrict Authorization, we need to allow to pursue
        /// Otherwise we do not get anything
        /// </summary>
        /// <param name="application"></param>
        private void AccessDenied(HttpApplication application)
        {
            // Only sets the status and its text; the response is neither ended nor given a
            // challenge header.
            application.Response.StatusCode = 401;
            application.Response.StatusDescription = "Access Denied";
        }
        /// <summary>
        /// Authenticate User on Web Services with Basic Mode
        /// </summary>
        /// <param name="application"></param>
        private void AccessRestricted(HttpApplication application)
        {
            string authHeader = application.Request.Headers["Authorization"];
            string[] credentials = DecodeBasic(authHeader);
        }

        private void EndRequest(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            if (!String.IsNullOrEmpty(application.Request.Headers["Authorization"]))
            {
                AccessRestricted(application);
            }
        }

        /// <summary>
        /// Decode base 64 encoded string
        /// </summary>
        /// <param name="headerBasic"></param>
        /// <returns></returns>
        public string[] DecodeBasic(string headerBasic)
        {
            string[] credentials = null;
            // Returns null when the header has no "Basic" marker; otherwise it strips the prefix,
            // decodes the base64 and splits the text on every colon.
            if (headerBasic.Contains("Basic"))
            {
                headerBasic = headerBasic.Replace("Basic ", "");
                headerBasic = DecodeBase64String(headerBasic);
                credentials = headerBasic.Split(':');
            }
            return credentials;
        }

        public static string DecodeBase64String(string encodedData)
        {
            // An invalid base64 payload makes Convert throw FormatException to the caller.
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            // Bytes above 127 decode as '?' under ASCII.
            return System.Text.Encoding.ASCII.GetString(encodedDataAsBytes);
        }

        public void Dispose() { }
    }
}
