using System;
using System.Security.Cryptography.X509Certificates;
using Miletia.Web.Server.Administration;

namespace Miletia.Manager.Tests
{
    /// <summary>
    /// The web server hosting the manager (named in App.config), reached by agents as
    /// https://manager.test; no certificate is needed by these tests.
    /// </summary>
    public sealed class TestServer : IServer
    {
        public bool IsAvailable => true;

        public int GetPortSSL(int port = 443) => port;

        public int GetDefaultPort(int port = 80) => port;

        public void ConfigurePoolRecycling()
        {
        }

        public X509Certificate2 GetCertificate(string serialNumber = null) => null;

        public X509Certificate2 GetBoundCertificate() => null;

        public string GetDns() => "manager.test";

        public Uri GetHttpsEndPoint() => new Uri("https://manager.test/");

        public DateTime? GetCertificateExpirationDate() => null;
    }
}
