/*
 * Manages the embedded VNC service named proviewer_ultravnc. It finds a VNC folder two levels
 * above the working directory, installs the service from winvnc.exe there when it is missing,
 * forces the service's start mode to manual, and reports install and run state. LoadService keeps
 * _service pointing at a fresh ServiceController, or at null when no service is found.
 * ReloadService, ServiceAvailable, the constructor, GetInfo and MakeServiceReady all go through
 * it, so reading state can run the installer. MakeServiceReady expects a service to have been
 * found, and ConfigureService passes the folder to UltraVncUtils and turns failures into localized
 * exceptions.
 */
namespace Miletia.Adapter.Windows.GeneralConfiguration.Miscellaneous
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.ServiceProcess;
    using Miletia.Common.Logging;
    using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;
    using Miletia.Common.Utils;
    using Miletia.Common.Windows;

    /// <summary>
    /// ProViewer adapter.
    /// </summary>
    internal class ProViewerAdapter : RemoteServiceAdapter<ProViewerInfo>
    {
        /// <summary>
        /// The same name also appears as a literal in the installer arguments in InstallService, so
        /// changing one without the other puts them out of step.
        /// </summary>
        private const string PROVIEWER_SERVICE_NAME = "proviewer_ultravnc";
        /// <summary>
        /// Combined with the directory two levels above the working directory in
        /// GetInstallationDirectory.
        /// </summary>
        private const string PROVIEWER_APPLICATION_FOLDER = "VNC";
        private const string PROVIEWER_APPLICATION_EXE = "winvnc.exe";

        /// <summary>
        /// Used only by ConfigureService, which passes it the installation folder.
        /// </summary>
        private readonly UltraVncUtils _ultraVncUtils;

        /// <summary>
        /// Null whenever the last LoadService found no service; Stop checks for null but
        /// MakeServiceReady does not.
        /// </summary>
        private ServiceController _service;

        /// <summary>
        /// Indicates whether the proViewer is available.
        /// </summary>
        public bool ServiceAvailable
        {
            // Every read reloads the service and may install it, so this getter can start an
            // installer process.
            get
            {
                ReloadService();
                return _service != null;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ProViewerAdapter()
        {
            _ultraVncUtils = new UltraVncUtils();

            // Creating the adapter can therefore start the installer process.
            ReloadService();
        }

        /// <summary>
        /// Reloads the service definition.
        /// </summary>
        public void ReloadService()
        {
            // The service is installed only when it is missing and the embedded VNC folder exists.
            LoadService();
            if (_service != null)
            {
                return;
            }

            try
            {
                // Called only for its exception, and the directory it returns is discarded; a
                // missing folder stops the install attempt.
                GetInstallationDirectory();
            }
            catch (DirectoryNotFoundException)
            {
                _logger.Error("The proViewer installation directory was not found");
                return;
            }

            // A failed install is only logged; _service stays null, so ServiceAvailable then
            // returns false.
            if (!InstallService())
            {
                _logger.Error("The proViewer service cannot be installed");
            }
        }

        private void LoadService()
        {
            var proViewerService = UtilsWin.GetService(PROVIEWER_SERVICE_NAME);
            if (proViewerService != null)
            {
                var startMode = UtilsWMI.GetServiceStartMode(proViewerService.ServiceName);
                // Any other mode, such as automatic or disabled, is rewritten to demand start
                // (Manual) on every load.
                if (startMode != Miletia.Common.NativeModels.ServiceStartMode.SERVICE_DEMAND_START)
                {
                    _logger.Info($"Change the proViewer service start mode from {startMode} to Manual");
                    UtilsWMI.ChangeServiceStartMode(proViewerService.ServiceName, Miletia.Common.NativeModels.ServiceStartMode.SERVICE_DEMAND_START);
                }

                // Logs only on the first load, not on each reload.
                if (_service == null)
                {
                    _logger.Info("proViewer service has been successfully loaded");
                }

                // Each load replaces the previous controller with the one just looked up.
                _service = proViewerService;
                return;
            }

            // Clears any controller left over from an earlier load when the lookup finds nothing.
            _service = null;
        }

        /// <inheritdoc/>
        internal override ProViewerInfo GetInfo()
        {
            ProViewerInfo result = new ProViewerInfo();

            _logger.Info("Detect proViewer is installed");
            // Null when the VNC folder is missing, so a missing folder and a missing executable
            // both end in the else branch.
            var file = ApplicationFile;
            if (file != null && file.Exists)
            {
                result.FeatureInstalled = true;
                // Always logs "yes" here, because the flag was set on the line above.
                _logger.Info("proViewer installed: " + (result.FeatureInstalled ? "yes" : "no"));
                // The version comes from the executable's version resource, not from the installed
                // service.
                result.Version = FileVersionInfo.GetVersionInfo(file.FullName).FileVersion;
                _logger.Info("proViewer version: " + result.Version);
                LoadService();
                // Installs on demand when the executable exists but the service does not, and
                // reports available only when the service is then found.
                if (_service != null || (InstallService() && _service != null))
                {
                    // The chained assignment sets both flags to true.
                    result.ServiceInstalled = result.FeatureAvailable = true;
                    result.ServiceRunning = _service.Status == ServiceControllerStatus.Running;
                }
                else
                {
                    // Covers both a failed install and an install that finished but still left no
                    // service to load.
                    result.ServiceInstalled = result.ServiceRunning = result.FeatureAvailable = false;
                }

                _logger.Info("proViewer service installed: " + (result.ServiceInstalled ? "yes" : "no"));
                _logger.Info("proViewer service running: " + (result.ServiceRunning ? "yes" : "no"));
                _logger.Info("proViewer available: " + (result.FeatureAvailable ? "yes" : "no"));
            }
            else
            {
                _logger.Info("proViewer is not installed");
                result.FeatureInstalled = false;
                result.FeatureAvailable = false;
                result.ServiceRunning = false;
                result.ServiceInstalled = false;
            }

            return result;
        }

        private bool InstallService()
        {
            _logger.Info("Install proViewer service");
            var file = ApplicationFile;
            // A null file means the VNC folder itself was not found.
            if (file == null || !file.Exists)
            {
                _logger.Warn("The file for installing the proViewer service was not found");
                return false;
            }

            var startInfo = new ProcessStartInfo()
            {
                FileName = file.FullName,
                Arguments = "-install proviewer_ultravnc",
                CreateNoWindow = true,
                UseShellExecute = true
            };
            // The result can be null, and that case is handled after the if block.
            var process = Process.Start(startInfo);
            if (process != null)
            {
                // An installer still running after five minutes counts as a failure and the
                // service is not reloaded.
                if (!Utils.WaitForExit(process, TimeSpan.FromMinutes(5)))
                {
                    return false;
                }

                // Success is reported once the installer exits, even if LoadService still finds no
                // service; GetInfo therefore checks _service again after calling this.
                LoadService();
                return true;
            }

            // Reached only when Process.Start returned null.
            _logger.Error("Unable to start process for installing service");
            return false;
        }

        private DirectoryInfo GetInstallationDirectory()
        {
            // The VNC folder is looked up two levels above the current directory, not the
            // executable's location, so it depends on the working directory.
            DirectoryInfo executionDirectory = new DirectoryInfo(Environment.CurrentDirectory);
            // For example, a working directory of C:\Product\bin\x64 gives C:\Product, so the
            // executable is expected at C:\Product\VNC\winvnc.exe; near a drive root Parent is
            // null and the lookup fails.
            DirectoryInfo appDirectory = executionDirectory.Parent?.Parent;
            if (appDirectory != null && appDirectory.Exists)
            {
                var vncDirectoryPath = Path.Combine(appDirectory.FullName, PROVIEWER_APPLICATION_FOLDER);
                var vncDirectoryInfo = new DirectoryInfo(vncDirectoryPath);
                if (vncDirectoryInfo.Exists)
                {
                    // Returns a new DirectoryInfo for the same path.
                    return new DirectoryInfo(vncDirectoryPath);
                }
            }

            // Thrown both when the parent directory is missing and when the VNC folder is missing;
            // ReloadService, ApplicationFile and ConfigureService each catch this exception type.
            throw new DirectoryNotFoundException("The embedded VNC directory cannot be found");
        }

        private FileInfo ApplicationFile
        {
            get
            {
                try
                {
                    // The FileInfo is built whether or not the file exists, so callers check
                    // Exists themselves.
                    return new FileInfo(Path.Combine(GetInstallationDirectory().FullName, PROVIEWER_APPLICATION_EXE));
                }
                catch (DirectoryNotFoundException)
                {
                    // Turns a missing folder into null instead of an exception.
                    return null;
                }
            }
        }

        /// <summary>
        /// Starts the proViewer service.
        /// </summary>
        public void MakeServiceReady()
        {
            // May run the installer when the service is missing.
            ReloadService();
            // This assumes ReloadService found the service. MakeProViewerServiceReady checks
            // ServiceAvailable before calling it.
            if (_service.Status == ServiceControllerStatus.Running)
            {
                return;
            }

            // LoadService already set the start mode during the reload above, and it is checked
            // once more just before the start attempt.
            if (UtilsWMI.GetServiceStartMode(_service.ServiceName) != Miletia.Common.NativeModels.ServiceStartMode.SERVICE_DEMAND_START)
            {
                _logger.Warn("The proViewer service is not configured to be started manually, reset its start mode to manual");
                UtilsWMI.ChangeServiceStartMode(_service.ServiceName, Miletia.Common.NativeModels.ServiceStartMode.SERVICE_DEMAND_START);
            }

            UtilsWin.StartService(_service);
            _logger.Info($"proViewer service state: {_service.Status}");
            // The status read after StartService decides success; anything but Running throws.
            if (_service.Status != ServiceControllerStatus.Running)
            {
                throw new LocalizedException(6299651);
            }
        }

        /// <summary>
        /// Stops the proViewer service.
        /// </summary>
        public void Stop()
        {
            // Does not reload first, so it stops the controller from the last load and does
            // nothing if none was found.
            if (_service != null)
            {
                _logger.Info("Stop proViewer service");
                UtilsWin.StopService(_service);
            }
        }

        /// <summary>
        /// Configures proViewer service.
        /// </summary>
        /// <param name="repeaterId">Repeater ID.</param>
        /// <param name="managerIp">Manager IP.</param>
        /// <param name="port">Manager port.</param>
        public void ConfigureService(string repeaterId, string managerIp, int port)
        {
            _logger.Info("Configure proViewer service");
            try
            {
                DirectoryInfo installationDirectoryInfo = GetInstallationDirectory();
                // Any exception from this call is wrapped below, and its message is passed into
                // the localized error.
                _ultraVncUtils.ConfigureService(installationDirectoryInfo, repeaterId, managerIp, port);
                _logger.Info("proViewer service has been successfully configured");
            }
            catch (DirectoryNotFoundException)
            {
                // This catch comes before the general one, so a missing folder maps to its own
                // error even when UltraVncUtils throws DirectoryNotFoundException; reordering the
                // catches would send it to the generic case.
                throw new LocalizedException(6299648);
            }
            catch (Exception ex)
            {
                throw new LocalizedException(6299649, ex.Message);
            }
        }
    }
}
