/*
 * Request gating and cache control for HTTP handlers. Two switches, read once from appSettings,
 * decide whether CanProcessRequest requires HTTPS and a client certificate whose serial number
 * passes Utils.HasCertificate. A rejected request gets status 403 and a false result, and the
 * caller is left to stop processing. DisablePageCaching sets response cache headers so the page is
 * not reused.
 */
using System;
using System.Configuration;
using System.Web;
using Miletia.Common.Logging;
using Miletia.Web.Server.Administration;

namespace Miletia.Manager.Common.Utils
{
    public static class HandlerUtils
    {
        #region Constantes

        private static readonly bool SecureConnectionOnly;
        private static readonly bool CheckClientCertificate;

        #endregion

        static HandlerUtils()
        {
            // A missing or unparsable setting leaves its flag false, so both checks are off by
            // default.
            bool.TryParse(ConfigurationManager.AppSettings["SecureConnectionOnly"], out SecureConnectionOnly);
            bool.TryParse(ConfigurationManager.AppSettings["CheckClientCertificate"], out CheckClientCertificate);
        }

        /// <summary>
        /// Retourner une valeur indiquant si le traitement de la requête peut se poursuivre.
        /// </summary>
        public static bool CanProcessRequest(this HttpContext context)
        {
            HttpRequest request = context.Request;
            string clientHostInfo = request.UserHostName + "@" + request.UserHostAddress;

            // HTTPS is checked before the certificate, so a plain request is refused here without
            // any certificate lookup.
            if (SecureConnectionOnly && !request.IsSecureConnection)
            {
                string error = "Receive not secure request from " + clientHostInfo;
                Logger.GetLogger().Warn(error);

                context.Response.StatusCode = 403;
                return false;
            }

            if (CheckClientCertificate)
            {
                // Short-circuit order: a missing certificate is rejected before its validity or
                // the serial-number lookup is evaluated.
                if (!request.ClientCertificate.IsPresent || !request.ClientCertificate.IsValid || !Miletia.Web.Server.Administration.Utils.HasCertificate(request.ClientCertificate.SerialNumber))
                {
                    string error = "Receive secure request with an unknown client certificate from " + clientHostInfo;
                    Logger.GetLogger().Warn(error);

                    context.Response.StatusCode = 403;
                    return false;
                }
            }

            return true;
        }


        public static void DisablePageCaching(this HttpContext context)
        {
            // An expiry in the past, combined with no-cache and no-store, keeps caches from
            // reusing the response.
            context.Response.Cache.SetExpires(DateTime.UtcNow.AddDays(-1));
            context.Response.Cache.SetValidUntilExpires(false);
            context.Response.Cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            context.Response.Cache.SetNoStore();
        }
    }
}
