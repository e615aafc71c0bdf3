/*
 * Contract for querying and configuring the hosting web server: availability, HTTP and HTTPS
 * ports, DNS name and endpoint, certificates and their expiration, and pool recycling.
 */
namespace Miletia.Web.Server.Administration
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Cryptography.X509Certificates;

    public interface IServer
    {
        /// <summary>
        /// ServerAdministration keeps a configured implementation only when this is true.
        /// </summary>
        bool IsAvailable { get; }

        int GetPortSSL(int port = 443);

        int GetDefaultPort(int port = 80);

        void ConfigurePoolRecycling();

        X509Certificate2 GetCertificate([SuppressMessage("Microsoft.Design", "CA1719:ParameterNamesShouldNotMatchMemberNames", MessageId = "0#", Justification = "Do not overload the use of 'Certificate'")] string serialNumber = null);

        X509Certificate2 GetBoundCertificate();

        string GetDns();

        Uri GetHttpsEndPoint();

        DateTime? GetCertificateExpirationDate();
    }
}
