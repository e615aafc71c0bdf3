/*
 * Resolves one process-wide IServer from the serverAdministration configuration section, then uses
 * it to put bound-certificate data into a MetricsReport. GetServerAdministration builds the
 * configured type once under a lock. It falls back to DefaultServer when creation throws, when the
 * object is not an IServer, or when it reports itself unavailable. PopulateMetricsReport goes
 * through that accessor and tolerates a null server or certificate.
 */
namespace Miletia.Web.Server.Administration
{
    using System;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Miletia.Common.Logging;
    using Miletia.Common.Utils;

    public static class ServerAdministration
    {
        private static readonly object lockInstance = new object();
        /// <summary>
        /// Volatile so the unlocked first null check sees an instance published by another thread.
        /// </summary>
        private static volatile IServer server;

        public static IServer GetServerAdministration()
        {
            if (server == null)
            {
                lock (lockInstance)
                {
                    // The second check inside the lock stops two threads that both passed the
                    // first check from each creating an instance.
                    if (server == null)
                    {
                        var section = (ServerAdministrationSection)ConfigurationManager.GetSection("serverAdministration");
                        // With no section or no type, server stays null and null is returned, and
                        // the lookup is repeated on every later call.
                        if (section != null)
                        {
                            var type = section.Type;
                            if (type != null)
                            {
                                try
                                {
                                    var obj = Activator.CreateInstance(type);
                                    if (obj is IServer && (obj as IServer).IsAvailable)
                                    {
                                        server = obj as IServer;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Creation errors go to the console rather than being thrown,
                                    // and the fallback below still applies.
                                    Console.WriteLine("Cannot instantiate the web server type: {0}", type.FullName);
                                    Console.WriteLine(e.Message);
                                }

                                if (server == null)
                                {
                                    server = new DefaultServer();
                                }
                            }
                        }
                    }
                }
            }

            return server;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Sorry, not here")]
        public static void PopulateMetricsReport(MetricsReport report, ILogger logger)
        {
            try
            {
                // With a null server or certificate, the expiration and the exportable flag both
                // end up null.
                var bCert = GetServerAdministration()?.GetBoundCertificate();
                report.CertificateExpiration = bCert?.GetExpirationDate();

                try
                {
                    // If reading the key or the cast throws, false is recorded instead of null.
                    report.ExportablePrivateKey = ((RSACryptoServiceProvider)bCert?.PrivateKey)?.CspKeyContainerInfo.Exportable;
                }
                catch
                {
                    report.ExportablePrivateKey = false;
                }
            }
            catch (Exception e)
            {
                // Any other failure is only logged, leaving the report partly filled.
                logger.Error("Error populating metrics report with certificate information", e);
            }
        }
    }
}
