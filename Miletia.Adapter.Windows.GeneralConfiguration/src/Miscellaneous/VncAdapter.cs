/*
 * Detects an UltraVNC install through registry app entries and reports its version, configured
 * port, service state and whether that port is active. It can also stop running VNC services and
 * kill winvnc processes. A cached list of services named uvnc_service or winvnc is rebuilt by
 * ReloadVncServices at construction and again before GetServices and StopServices read it. GetInfo
 * relies on IsUltraVncInstalled to hand back the registry key and install folder that the version
 * and port are later read from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;
using Miletia.Common.Windows;
using Miletia.Common.Windows.RegistryUtils;

namespace Miletia.Adapter.Windows.GeneralConfiguration.Miscellaneous
{
    internal class VncAdapter : RemoteServiceAdapter<VncInfo>
    {
        private const string ULTRA_VNC_APPLICATION_NAME = "ultravnc";
        private const string ULTRA_VNC_SERVICE_NAME = "uvnc_service";
        private const string WIN_VNC_SERVICE_NAME = "winvnc";
        private const string WIN_VNC_PROCESS_NAME = "winvnc.exe";

        /// <summary>
        /// Cache of matching services, filled only by ReloadVncServices; it can be stale between
        /// reloads.
        /// </summary>
        private readonly IList<ServiceController> _services;
        private readonly UltraVncUtils _ultraVncUtils;

        public VncAdapter()
        {
            _services = new List<ServiceController>();
            _ultraVncUtils = new UltraVncUtils();
            // Filling the cache here means it holds matching services before any reload is
            // requested.
            ReloadVncServices();
        }

        public IList<ServiceController> GetServices()
        {
            ReloadVncServices();
            // ToList builds a new list, so callers cannot add to or remove from the cache itself.
            return _services.ToList();
        }

        public void ReloadVncServices()
        {
            // Clearing first drops services removed since the last reload and avoids adding the
            // same service twice.
            _services.Clear();

            foreach (ServiceController service in ServiceController.GetServices())
            {
                // Matching is an exact, case-sensitive string comparison, so a name such as
                // "UVNC_Service" would not be collected.
                switch (service.ServiceName)
                {
                    case ULTRA_VNC_SERVICE_NAME:
                    case WIN_VNC_SERVICE_NAME:
                        _services.Add(service);
                        break;
                }
            }
        }

        /// <summary>
        /// Both out values stay null unless a match is found, and only one entry is ever reported.
        /// </summary>
        private bool IsUltraVncInstalled(out RegistryKeyUtil registryKey, out DirectoryInfo installationLocation)
        {
            registryKey = null;
            installationLocation = null;

            _logger.Info("Detect UltraVNC is installed");

            bool installed = false;
            IList<RegistryKeyUtil> apps = _localMachine.FindApps(ULTRA_VNC_APPLICATION_NAME);

            if (apps.Count > 0)
            {
                string installedPath;

                foreach (RegistryKeyUtil app in apps)
                {
                    // Entries whose InstallLocation is missing, not a string, or points to a
                    // folder that no longer exists are skipped.
                    if ((installedPath = app.GetValue("InstallLocation", null) as string) != null &&
                        Directory.Exists(installedPath))
                    {
                        _logger.Info($"UltraVNC installation found: {installedPath}");

                        installationLocation = new DirectoryInfo(installedPath);
                        registryKey = app;
                        installed = true;

                        // The first usable entry wins and any later entries are ignored.
                        break;
                    }
                }
            }

            if (!installed)
            {
                _logger.Info("UltraVNC installation not found");
            }

            return installed;
        }

        /// <summary>
        /// Version, port and service fields are set only when an install is found; otherwise they
        /// keep their initial values.
        /// </summary>
        internal override VncInfo GetInfo()
        {
            var info = new VncInfo
            {
                FeatureInstalled = IsUltraVncInstalled(out RegistryKeyUtil registryKey,
                    out DirectoryInfo installationLocation)
            };

            _logger.Info("UltraVNC installed: " + (info.FeatureInstalled ? "yes" : "no"));

            if (info.FeatureInstalled)
            {
                string versionString;
                Version version;

                // For example, DisplayVersion "1.2.3" parses and is stored as "1.2.3", while a
                // value like "1.2 beta" fails TryParse and yields an empty version.
                if ((versionString = registryKey.GetValue("DisplayVersion", null) as string) != null &&
                    !string.IsNullOrWhiteSpace(versionString) && Version.TryParse(versionString, out version))
                {
                    info.Version = $"{version}";
                    _logger.Info("UltraVNC version: " + info.Version);
                }
                else
                {
                    info.Version = string.Empty;
                    _logger.Info("UltraVNC version: unknown");
                }

                // The port comes from the configuration file in the install folder found above,
                // not from the service.
                info.Port = _ultraVncUtils.GetPortFromConfigurationFile(installationLocation);
                _logger.Info($"UltraVNC listening port: {info.Port}");

                // uvnc_service is preferred, and winvnc is used only when no uvnc_service is
                // found.
                ServiceController service = UtilsWin.GetService(ULTRA_VNC_SERVICE_NAME) ??
                                            UtilsWin.GetService(WIN_VNC_SERVICE_NAME);

                if (service != null)
                {
                    info.ServiceInstalled = true;

                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        info.ServiceRunning = true;
                        // Availability is checked only for a running service, so a stopped service
                        // never reports the port as available.
                        info.FeatureAvailable = UtilsWin.CheckPortIsActive(info.Port);
                    }
                }

                _logger.Info("UltraVNC service installed: " + (info.ServiceInstalled ? "yes" : "no"));
                _logger.Info("UltraVNC service running: " + (info.ServiceRunning ? "yes" : "no"));
                _logger.Info("UltraVNC available: " + (info.FeatureAvailable ? "yes" : "no"));
            }

            return info;
        }

        /// <summary>
        /// Only services that were running are returned, so the caller learns exactly which ones
        /// this call stopped.
        /// </summary>
        public void StopServices(out IList<ServiceController> stoppedServices)
        {
            stoppedServices = new List<ServiceController>();

            ReloadVncServices();

            foreach (ServiceController service in _services)
            {
                if (service.Status == ServiceControllerStatus.Running)
                {
                    UtilsWin.StopService(service);
                    stoppedServices.Add(service);
                }
            }

            // GetProcessesByName expects no extension, so "winvnc.exe" becomes "winvnc".
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(WIN_VNC_PROCESS_NAME)))
            {
                // Each process is handled separately so that one failed kill, for example of a
                // process that has already exited, does not stop the rest; WaitForExit waits at
                // most 5000 ms and its result is ignored.
                try
                {
                    if (!process.HasExited)
                    {
                        _logger.Info($"Kill process {process.ProcessName} ({process.Id})");
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Unable to kill process {process.ProcessName} ({process.Id}): {e.Message}");
                }
                finally
                {
                    // Each Process object is disposed whether or not the kill succeeded.
                    process.Dispose();
                }
            }
        }
    }
}
