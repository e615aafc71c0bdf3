using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Miletia.Web.Server.Administration;

namespace Miletia.Server.Engines.Tests
{
    /// <summary>
    /// The web server the engines ask for their TLS certificate (named in App.config): a
    /// self-signed "localhost" certificate made once with openssl.
    /// </summary>
    public sealed class TestServer : IServer
    {
        private static readonly Lazy<X509Certificate2> Certificate = new Lazy<X509Certificate2>(CreateCertificate);

        public bool IsAvailable => true;

        public int GetPortSSL(int port = 443) => port;

        public int GetDefaultPort(int port = 80) => port;

        public void ConfigurePoolRecycling()
        {
        }

        public X509Certificate2 GetCertificate(string serialNumber = null) => Certificate.Value;

        public X509Certificate2 GetBoundCertificate() => Certificate.Value;

        public string GetDns() => "localhost";

        public Uri GetHttpsEndPoint() => new Uri("https://localhost/");

        public DateTime? GetCertificateExpirationDate() => Certificate.Value.NotAfter;

        private static X509Certificate2 CreateCertificate()
        {
            var directory = Path.Combine(Path.GetTempPath(), "engines-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            Run(directory, "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout key.pem -out cert.pem");
            Run(directory, "pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout pass:engines -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            return new X509Certificate2(Path.Combine(directory, "cert.pfx"), "engines", X509KeyStorageFlags.Exportable);
        }

        private static void Run(string directory, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardError = true });
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException("openssl " + arguments + " failed");
            }
        }
    }
}
