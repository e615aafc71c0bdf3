/*
 * Fetches a package install manifest from an HTTP service whose base address comes from the
 * application settings, and returns the response as parsed JSON. The interface and its wrapper
 * forward to the static helper, so callers can substitute another implementation. The synchronous
 * GetManifest blocks on the async request, and logs any failure with the package identifier and
 * version before rethrowing it.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.Controllers.Web.ApplicationConfiguration
{
    public interface IWingetUtilsWrapper
    {
        object GetManifest(string packageIdentifier, string packageVersion);
    }

    public class WingetUtilsWrapper : IWingetUtilsWrapper
    {
        public object GetManifest(string packageIdentifier, string packageVersion)
        {
            return WingetUtils.GetManifest(packageIdentifier, packageVersion);
        }
    }

    public static class WingetUtils
    {
        public static object GetManifest(string packageIdentifier, string packageVersion)
        {
            try
            {
                // Blocks until the request finishes, and GetResult rethrows the original exception
                // instead of wrapping it in an AggregateException.
                return GetManifestAsync(packageIdentifier, packageVersion).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(WingetUtils)).Error(
                    $"Failed to get winget package information for {packageIdentifier} {packageVersion}", ex);
                // A bare throw keeps the original stack trace for callers.
                throw;
            }
        }

        private static async Task<object> GetManifestAsync(string packageIdentifier, string packageVersion)
        {
            Utils.EnsureSecurityProtocol(SecurityProtocolType.Tls12);

            // If the WingetApiUrl setting is missing, the UriBuilder constructor throws, and that
            // failure is logged and rethrown above.
            UriBuilder uriBuilder = new UriBuilder(ConfigurationManager.AppSettings["WingetApiUrl"]);

            // Assigning Path replaces any path in the configured address, so a base path in the
            // setting is dropped rather than prefixed.
            uriBuilder.Path = "search/installManifest";
            // Both values are URL-encoded so that a space or '&' cannot break the query, for
            // example a space becomes '+'.
            uriBuilder.Query = $"packageIdentifier={HttpUtility.UrlEncode(packageIdentifier)}&packageVersion={HttpUtility.UrlEncode(packageVersion)}";

            using (HttpClient httpClient = new HttpClient())
            {
                HttpResponseMessage response = await httpClient.GetAsync(uriBuilder.Uri).ConfigureAwait(false);
                // Any status outside 2xx throws HttpRequestException.
                response.EnsureSuccessStatusCode();

                // The untyped overload returns Json.NET token objects such as JObject rather than
                // a typed model.
                return JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }
    }
}
