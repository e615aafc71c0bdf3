/*
 * Sends POST requests to a configured server URL and checks the server's TLS certificate against a
 * certificate file stored in the working directory. Send wraps Request and returns either the
 * response stream or the caught exception. ValidateRemoteCertificate accepts certificates with no
 * policy errors. When chain errors are reported, it walks the chain statuses and may fall back to
 * CompareCertificate, which compares against the stored file and can promote a pending new file
 * through ReplaceCertificate. The cached certificate and the expiry event are static, so all
 * instances share them.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Miletia.Common.Logging;
using Miletia.Common.Utils;

namespace Miletia.Common.Communication
{
    /// <summary>communication class on the http protocole.</summary>
    public class TransportHttp : ITransport
    {
        #region Fields
        /// <summary>
        /// Lazily loaded copy of the stored certificate file, shared by every instance; null makes
        /// the next CompareCertificate reload it from disk.
        /// </summary>
        private static X509Certificate agentCertificate;
        private readonly string url;

        /// <summary>
        /// Guards only the file swap in ReplaceCertificate; the file-existence checks and the cache
        /// updates in CompareCertificate run outside it.
        /// </summary>
        private static readonly object certificateLock = new object();

        /// <summary>
        /// Resolved once, when the type initializes, from the current directory at that moment;
        /// later directory changes do not move these paths.
        /// </summary>
        private static readonly string fullPathCertif =
            Path.Combine(new DirectoryInfo(Directory.GetCurrentDirectory()).FullName, "miletia_certificate.cer");

        /// <summary>
        /// Pending replacement certificate, promoted to the main path once a server presents it.
        /// </summary>
        private static readonly string fullPathCertifNew =
            Path.Combine(new DirectoryInfo(Directory.GetCurrentDirectory()).FullName, "miletia_certificate.new.cer");
        #endregion

        #region Constructor
        /// <summary>Constructor of the class</summary>
        /// <param name="url">Url of the communication</param>
        public TransportHttp(string url)
        {
            this.url = url;
        }
        #endregion

        #region Delegate
        public delegate void CertificateExpiredHandler();
        #endregion

        #region Event
        /// <summary>Event for the update of the certificate</summary>
        public static event CertificateExpiredHandler CertificateExpired;
        #endregion

        #region Methods
        /// <summary>Make the request to the server</summary>
        /// <param name="methodName">The name of the method</param>
        /// <param name="parameters">The parameters to send in byte</param>
        /// <param name="webProxy">Proxy report</param>
        /// <returns>The object send back</returns>
        public object Send(string methodName, WebProxy webProxy, byte[] parameters = null)
        {
            // Exceptions are not thrown to the caller, including the empty-url
            // NullReferenceException and any web error; callers must test whether the result is a
            // Stream or an Exception.
            try
            {
                return this.Request(methodName, parameters, webProxy);
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>Remove the certificate</summary>
        public void RemoveCertificate()
        {
            // Clears the shared cache for all instances, so the next comparison rereads the
            // certificate file.
            agentCertificate = null;
        }

        /// <summary>Compare the certificat, for every endpoint including the certificate fetch</summary>
        /// <param name="sender">See Microsoft ValidateServerCertificate method</param>
        /// <param name="certificate">See Microsoft ValidateServerCertificate method</param>
        /// <param name="chain">See Microsoft ValidateServerCertificate method</param>
        /// <param name="policyErrors">See Microsoft ValidateServerCertificate method</param>
        /// <returns>A boolean if is certificate is valide or not</returns>
        public static bool ValidateRemoteCertificate(
            object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            // Null means undecided; the final return treats null as rejection.
            bool? result = null;

            if (policyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                Logger.GetLogger().Debug("The certificate is valid, signed certificate !");
                result = true;
            }

            // True only when the chain-error flag is set and no earlier step has accepted the
            // certificate. A name mismatch without chain errors therefore leaves result null and
            // is rejected.
            bool noChainError = (policyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
                                == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors
                                && result == null;

            // A name mismatch is only logged; on its own it does not change result.
            if ((policyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)
                == System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                Logger.GetLogger().Info("The certificate cannot be used on the domain !");
            }

            if (noChainError)
            {
                // With no chain object the status loop is skipped and the pinned comparison
                // decides.
                if (chain != null)
                {
                    foreach (X509ChainStatus chainStatus in chain.ChainStatus)
                    {
                        // An untrusted self-signed root is only logged and does not set result, so
                        // a self-signed server certificate reaches CompareCertificate below.
                        if (certificate.Subject == certificate.Issuer
                            && chainStatus.Status == X509ChainStatusFlags.UntrustedRoot)
                        {
                            Logger.GetLogger().Warn("The certificate is valid, but untrusted self-signed certificate !");
                        }
                        else
                        {
                            if (chainStatus.Status == X509ChainStatusFlags.CtlNotTimeValid
                                || chainStatus.Status == X509ChainStatusFlags.NotTimeValid)
                            {
                                Logger.GetLogger().Error(
                                    "The certificate is expired, send event to unenroll the agent !");
                                // The event fires only if there are subscribers and the expired
                                // certificate matches a stored one. That comparison can also
                                // promote the new file as a side effect.
                                if (CertificateExpired != null && CompareCertificate(certificate))
                                {
                                    CertificateExpired.Invoke();
                                }
                            }

                            // The first status other than NoError, outside the self-signed case,
                            // rejects the certificate and ends the loop. This includes the expiry
                            // statuses handled just above.
                            if (chainStatus.Status != X509ChainStatusFlags.NoError)
                            {
                                Logger.GetLogger().Warn(
                                    string.Format("The certificate have error ! : {0}", chainStatus.Status));
                                result = false;
                                break;
                            }
                        }
                    }

                    if (!result.HasValue)
                    {
                        Logger.GetLogger().Info("The certificate don't have error !");
                    }
                }

                // For example, a self-signed certificate whose only status is UntrustedRoot
                // arrives here with result still null. It is accepted only if it equals a stored
                // file.
                if (!result.HasValue)
                {
                    result = CompareCertificate(certificate);
                }
            }

            return result == true;
        }
        #endregion

        #region Private methods
        /// <summary>The method who do the request</summary>
        /// <param name="methodName">Name of the method</param>
        /// <param name="parameters">The parameter in byte</param>
        /// <param name="webProxy">proxy need for report</param>
        /// <returns>The response of the request in a stream</returns>
        /// <exception cref="NullReferenceException">If the url is empty that be the exception</exception>
        private Stream Request(string methodName, byte[] parameters, WebProxy webProxy)
        {
            // Send catches this exception and returns it as its result.
            if (string.IsNullOrEmpty(this.url))
            {
                throw new NullReferenceException("The url of the server cannot be null or empty !");
            }

            // Joined with a single slash, so a url that already ends in a slash yields a double
            // slash.
            var request = this.url + "/" + methodName;
            // Create a new request to the above mentioned URL.
            var webRequest = NetworkTools.CreateWebRequest(request, webProxy);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            // 300000 ms, which is five minutes.
            webRequest.Timeout = 300000; //5 min

            // Each call opens a fresh connection and bypasses any cache.
            webRequest.KeepAlive = false;
            webRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

            if (webProxy != null && webProxy.Address != null)
            {
                Logger.GetLogger(this).Debug("Use manual configuration for proxy: {0}", webProxy.Address);
            }

            // The body is sent at once instead of first waiting for a 100-Continue reply.
            webRequest.ServicePoint.Expect100Continue = false;

            // Logs the proxy URI actually resolved for this request, which may be the default
            // proxy.
            Logger.GetLogger(this).Info(
                "Request to {0} with proxy: {1}", request, webRequest.Proxy.GetProxy(webRequest.RequestUri));

            if (parameters != null)
            {
                // The length is set before the body is written, and only when there are
                // parameters; a null body sends a POST with no content.
                webRequest.ContentLength = parameters.LongLength;
                webRequest.GetRequestStream().Write(parameters, 0, parameters.Length);
            }

            // The caller receives the response stream and is responsible for reading and closing
            // it.
            return webRequest.GetResponse().GetResponseStream();
        }

        private static bool CompareCertificate(X509Certificate certificate)
        {
            Logger.GetLogger().Debug("Compare the certificates");
            var result = false;

            // Without the main file on disk the result is always false, even if a new file exists.
            if (File.Exists(fullPathCertif))
            {
                if (agentCertificate == null)
                {
                    agentCertificate = new X509Certificate(fullPathCertif);
                }

                result = agentCertificate.Equals(certificate);

                // The new file is consulted only when the current certificate does not match.
                if (!result && File.Exists(fullPathCertifNew))
                {
                    var newCertificate = new X509Certificate(fullPathCertifNew);

                    if (newCertificate.Equals(certificate))
                    {
                        // The cache is cleared so the next comparison loads the promoted file from
                        // the main path.
                        agentCertificate = null;
                        result = true;
                        ReplaceCertificate();
                    }
                }
            }

            Logger.GetLogger().Debug("Certificates are equal: {0}", result);
            return result;
        }

        private static void ReplaceCertificate()
        {
            lock (certificateLock)
            {
                // Checked again under the lock, so a second caller finds the file already moved
                // and does nothing.
                if (File.Exists(fullPathCertifNew))
                {
                    Logger.GetLogger().Info("Replace old certificate by the new certificate.");
                    // The old file is deleted first because File.Move fails when the destination
                    // already exists.
                    File.Delete(fullPathCertif);
                    File.Move(fullPathCertifNew, fullPathCertif);
                }
            }
        }
        #endregion
    }
}
