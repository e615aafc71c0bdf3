using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Web.Hosting;
using Microsoft.Web.Administration;
using Miletia.Common.Logging;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Utils;

namespace Miletia.Web.Server.Administration.Iis
{
    /// <summary>
    /// Miletia web server interface implementation
    /// </summary>
    public class IisServer : IServer
    {
        private readonly ServerManager server;
        private readonly Site webManagerSite;
        private readonly String currentApplicationPoolName;
        private readonly ApplicationPoolRecycling applicationPoolRecycling;

        /// <summary>
        /// Default constructor
        /// </summary>
        public IisServer()
        {
            Logger.GetLogger().Info("Begin initialization IIS Server informations");

            server = new ServerManager();

            Logger.GetLogger().Info("IIS configuration :");

            var webSiteName = HostingEnvironment.ApplicationHost.GetSiteName();
            Logger.GetLogger().Info("- web manager site name : {0}", webSiteName);

            webManagerSite = server.Sites[webSiteName];

            foreach (var application in webManagerSite.Applications)
            {
                // Only the first application of the site is used; the pool name set on the first
                // pass ends the loop, and the break at the end of the body has the same effect.
                if (!string.IsNullOrEmpty(currentApplicationPoolName))
                    break;

                currentApplicationPoolName = application.ApplicationPoolName;
                // Recycling settings come from the same ServerManager instance, so changes to them
                // are saved by server.CommitChanges in ConfigurePoolRecycling.
                applicationPoolRecycling = server.ApplicationPools[currentApplicationPoolName].Recycling;
                foreach (var virtualDirectory in application.VirtualDirectories.Where(virtualDirectory => virtualDirectory.Path == "/"))
                {
                    Logger.GetLogger().Info("- web manager physical path : {0}", virtualDirectory.PhysicalPath);
                    break;
                }
                break;
            }

            Logger.GetLogger().Info("- application pool name : {0}", currentApplicationPoolName);

            Logger.GetLogger().Debug("End initialization IIS Server informations");
        }

        /// <summary>
        /// Get server DNS name.
        /// </summary>
        /// <returns></returns>
        public String GetDns()
        {
            var binding = webManagerSite.Bindings.FirstOrDefault(x => x.Protocol == "https");
            return binding?.Host;
        }

        /// <summary>
        /// Get secured URI to reach this server : https://&lt;dns&gt;[:&lt;port&gt;]
        /// </summary>
        /// <returns></returns>
        public Uri GetHttpsEndPoint()
        {
            var binding = webManagerSite.Bindings.FirstOrDefault(x => x.Protocol == "https");
            if (binding == null)
                return null;

            var endpoint = new UriBuilder
            {
                Scheme = "https",
                Host = binding.Host,
                Port = binding.EndPoint.Port
            };

            return endpoint.Uri;
        }

        /// <summary>
        /// Set off a pool recycle at a random time between 4am and 6am each day
        /// </summary>
        public void ConfigurePoolRecycling()
        {
            var periodicRestart = applicationPoolRecycling.PeriodicRestart;
            TimeSpan? recyclingTimeSpan = periodicRestart.Schedule.Count == 1
                ? periodicRestart.Schedule[0].Time
                : (TimeSpan?)null;

            // A schedule counts as already set only when the interval restart is off and there is
            // exactly one entry between 4:00 and 6:00; any other state is rewritten.
            if (periodicRestart.Time == TimeSpan.Zero && recyclingTimeSpan >= TimeSpan.FromHours(4) && recyclingTimeSpan < TimeSpan.FromHours(6))
                Logger.GetLogger(this).Info($"Pool recycling is scheduled at {recyclingTimeSpan:hh\\:mm} each day");
            else
            {
                // Zero turns off interval-based restarts, so only the scheduled time below
                // triggers a recycle.
                periodicRestart.Time = TimeSpan.FromMinutes(0);
                periodicRestart.Schedule.Clear();
                // Restart time between 4am and 6am
                var restartSchedule = new Random().Next(240, 360);
                // Next(240, 360) yields minutes 240 to 359, so the restart falls between 04:00 and
                // 05:59; for example 297 minutes gives 4.95 hours, which is 04:57.
                recyclingTimeSpan = TimeSpan.FromHours(restartSchedule / 60d);
                periodicRestart.Schedule.Add(recyclingTimeSpan.Value);
                Logger.GetLogger(this).Info($"Schedule pool recycling at {recyclingTimeSpan:hh\\:mm} each day");
                // Nothing is written to the server configuration until this commit; when the
                // existing schedule matches, no commit happens.
                server.CommitChanges();
            }
        }


        /// <inheritdoc/>
        public X509Certificate2 GetBoundCertificate()
        {
            // The first https binding is used, as in GetDns and GetHttpsEndPoint.
            var binding = webManagerSite?.Bindings.FirstOrDefault(b => b.Protocol == "https");
            if (binding == null)
                return null;

            // The binding stores the certificate hash as bytes; the hex string is used as a
            // thumbprint, looked up in the My store first and then in WebHosting.
            var hash = ManagerCommon.ToHexadecimalString(binding.CertificateHash);
            return CertUtils.FindCertificateByThumbprint(hash, string.Format("{0}", StoreName.My))
                ?? CertUtils.FindCertificateByThumbprint(hash, "WebHosting");

        }

        /// <inheritdoc/>
        public X509Certificate2 GetCertificate(String serialNumber = null)
        {
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                // Searching by serial number
                if (!string.IsNullOrWhiteSpace(serialNumber))
                {
                    // The last argument true keeps only certificates that pass validation, and
                    // only a single match is accepted.
                    var result = store.Certificates.Find(X509FindType.FindBySerialNumber, serialNumber, true);
                    if (result.Count == 1)
                        return result[0];
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and the method falls back to the bound certificate instead
                // of throwing.
                Logger.GetLogger(this).Warn("Unable to retrieve the certificate", ex);
            }
            finally
            {
                store?.Close();
            }

            // If the previous filter fail, the default certificate will be returned
            return GetBoundCertificate();

        }

        /// <inheritdoc/>
        public DateTime? GetCertificateExpirationDate()
        {
            var cert = GetBoundCertificate();
            return cert == null ? (DateTime?)null : CertUtils.GetExpirationDate(cert);
        }

        /// <summary>
        /// Other members use webManagerSite without a null check, so callers should test this
        /// first.
        /// </summary>
        public bool IsAvailable => webManagerSite != null;

        public int GetDefaultPort(int port = 80)
        {
            return GetPort("http", port);
        }

        public int GetPortSSL(int port = 443)
        {
            return GetPort("https", port);
        }

        /// <summary>
        /// Retrieve the port associated to a binding type 
        /// </summary>
        /// <param name="type">Type of the binding ("http", "https", etc.)</param>
        /// <param name="port">Default port</param>
        /// <returns></returns>
        private int GetPort(string type, int port)
        {
            //filter on the binding string information <ip>:<port>:<host>
            foreach (var binding in webManagerSite.Bindings.Where(b => (b.Protocol == type)).ToList())
            {
                // Binding information has the form ip:port:host, so the port is the middle field;
                // when several bindings match, the last one wins, and int.Parse throws on a
                // non-numeric port.
                string[] bindingInfo = binding.BindingInformation.Split(':');
                if (bindingInfo.Length == 3)
                    port = int.Parse(bindingInfo[1]);
            }
            // The given default is returned when no binding of this protocol has three fields.
            return port;
        }
    }
}
