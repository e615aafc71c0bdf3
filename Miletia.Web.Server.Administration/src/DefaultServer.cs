/*
 * Fallback IServer that always reports itself available and answers with fixed values: the host
 * localhost, an HTTPS endpoint on port 443, ports echoed back from the caller, and null for every
 * certificate and expiration query. Pool recycling does nothing.
 */
namespace Miletia.Web.Server.Administration
{
    using System;
    using System.Security.Cryptography.X509Certificates;

    public class DefaultServer : IServer
    {
        private const string DefaultHttpsHost = "localhost";

        public bool IsAvailable
        {
            get
            {
                return true;
            }
        }

        public X509Certificate2 GetBoundCertificate()
        {
            return null;
        }

        public string GetDns()
        {
            return DefaultHttpsHost;
        }

        public Uri GetHttpsEndPoint()
        {
            return (new UriBuilder()
                {
                    Scheme = "https",
                    Host = DefaultHttpsHost,
                    Port = 443
                }).Uri;
        }

        /// <summary>
        /// Returns the argument unchanged, so 443 comes back only when the caller passes nothing.
        /// </summary>
        public int GetPortSSL(int port = 443)
        {
            return port;
        }

        public int GetDefaultPort(int port = 80)
        {
            return port;
        }

        public void ConfigurePoolRecycling()
        {
        }

        public X509Certificate2 GetCertificate(string serialNumber = null)
        {
            return null;
        }

        public DateTime? GetCertificateExpirationDate()
        {
            return null;
        }
    }
}
