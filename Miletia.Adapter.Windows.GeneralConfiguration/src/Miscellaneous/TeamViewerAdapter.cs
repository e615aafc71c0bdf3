/*
 * Builds a TeamViewerInfo for the local machine in stages. Installation is decided first, from the
 * application registry keys returned by FindApps. Only for an installed product does GetInfo go on
 * to read the service state and then the client ID and version from the registry. The registry
 * read tries the native location and then the WOW6432Node location, and stops at the first one
 * with a non-empty client ID, which is what marks the feature available. Every step fills the same
 * result object and logs what it found.
 */
namespace Miletia.Adapter.Windows.GeneralConfiguration.Miscellaneous
{
    using System;
    using System.IO;
    using System.ServiceProcess;
    using System.Text.RegularExpressions;
    using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;
    using Miletia.Common.Windows;
    using Miletia.Common.Windows.RegistryUtils;

    /// <summary>
    /// TeamViewer adapter.
    /// </summary>
    internal class TeamViewerAdapter : RemoteServiceAdapter<TeamViewerInfo>
    {
        private const string TEAM_VIEWER_APPLICATION_NAME = "teamviewer";

        private const string TEAM_VIEWER_SERVICE_NAME = "teamviewer";

        /// <summary>
        /// Indicates whether TeamViewer is installed.
        /// </summary>
        /// <returns>true if TeamViewer is installed, false otherwise</returns>
        private bool IsTeamViewerInstalled()
        {
            // Keys are checked in order. A key counts if its WindowsInstaller value is the int 1,
            // or else if its InstallLocation names a directory that exists on disk. The first
            // match ends the search, so later keys are neither checked nor logged.
            _logger.Info("Detect TeamViewer is installed");
            var result = false;
            var keys = _localMachine.FindApps(TEAM_VIEWER_APPLICATION_NAME);
            if (keys.Count > 0)
            {
                foreach (var key in keys)
                {
                    _logger.Info("Checking registry key: " + key.Name);
                    var windowInstallerValue = key.GetValue("WindowsInstaller");
                    if (windowInstallerValue is int windowsInstaller)
                    {
                        if (windowsInstaller == 1)
                        {
                            _logger.Info("TeamViewer installation found: Windows installer");
                            result = true;
                            break;
                        }
                    }

                    var installLocation = key.GetValue("InstallLocation") as string;
                    if (installLocation != null && Directory.Exists(installLocation))
                    {
                        _logger.Info("TeamViewer installation found: " + installLocation);
                        result = true;
                        break;
                    }
                }
            }

            if (!result)
            {
                _logger.Info("TeamViewer installation not found");
            }

            return result;
        }

        /// <inheritdoc/>
        internal override TeamViewerInfo GetInfo()
        {
            TeamViewerInfo result = new TeamViewerInfo();

            result.FeatureInstalled = IsTeamViewerInstalled();

            // Service and registry details are read only for an installed product; otherwise
            // ServiceInstalled, ServiceRunning, ClientId, Version and FeatureAvailable keep their
            // initial values.
            if (result.FeatureInstalled)
            {
                ReadServiceInfo(result);

                ReadRegistryInfo(result);
            }

            return result;
        }

        private void ReadServiceInfo(TeamViewerInfo result)
        {
            var service = UtilsWin.GetService(TEAM_VIEWER_SERVICE_NAME);
            // A missing service leaves both ServiceInstalled and ServiceRunning at their initial
            // values.
            if (service != null)
            {
                result.ServiceInstalled = true;
                result.ServiceRunning = service.Status == ServiceControllerStatus.Running;
            }

            _logger.Info("TeamViewer service installed: " + (result.ServiceInstalled ? "yes" : "no"));
            _logger.Info("TeamViewer service running: " + (result.ServiceRunning ? "yes" : "no"));
        }

        private void ReadRegistryInfo(TeamViewerInfo result)
        {
            // The plain location is tried before WOW6432Node, which is where 32-bit applications
            // keep their HKLM SOFTWARE keys on 64-bit Windows.
            var registryLocations = new[]
            {
                @"SOFTWARE\TeamViewer",
                @"SOFTWARE\WOW6432Node\TeamViewer",
            };

            foreach (var registryLocation in registryLocations)
            {
                try
                {
                    using (var key = _localMachine.OpenKey(registryLocation))
                    {
                        var clientIdValue = key.GetValue("ClientID");
                        if (clientIdValue != null)
                        {
                            result.ClientId = clientIdValue.ToString();
                            // A ClientID value that converts to an empty string sets
                            // FeatureAvailable false, so the loop goes on to the next location.
                            result.FeatureAvailable = !string.IsNullOrEmpty(result.ClientId);
                        }

                        _logger.Info("TeamViewer client ID found: " + (result.FeatureAvailable ? "yes" : "no"));
                        if (result.FeatureAvailable)
                        {
                            // The version is read from the same key that supplied the client ID,
                            // and the break skips the remaining location.
                            ReadVersionInfo(key, result);

                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while opening or reading a location, including a regex timeout
                    // in ReadVersionInfo, marks the feature unavailable and moves on to the next
                    // location; ClientId keeps any value already assigned.
                    result.FeatureAvailable = false;
                    _logger.Warn(ex);
                }
            }
        }

        private void ReadVersionInfo(RegistryKeyUtil key, TeamViewerInfo result)
        {
            var versionValue = key.GetValue("Version") as string;
            if (versionValue != null && !string.IsNullOrEmpty(versionValue))
            {
                // The pattern takes the first run of digits with optional dot-separated digit
                // groups, e.g. "15.41.7 (64-bit)" yields "15.41.7".
                var match = Regex.Match(versionValue, @"(?<Version>[0-9]+(?>\.[0-9]+)*)", RegexOptions.None, TimeSpan.FromMilliseconds(100));
                if (match.Success)
                {
                    var formattedVersion = match.Groups["Version"].Value;
                    if (formattedVersion != null)
                    {
                        try
                        {
                            // Version accepts two to four numeric parts. So "15" alone, or five
                            // parts, throws and leaves result.Version unset, while "15.041.7" is
                            // normalised to "15.41.7". The log line below still shows the
                            // extracted text.
                            var v = new Version(formattedVersion);
                            result.Version = v.ToString();
                        }
                        catch
                        {
                            // nothing to be done
                        }

                        _logger.Info("TeamViewer version: " + formattedVersion);
                    }
                }
                else
                {
                    _logger.Info("TeamViewer version: " + versionValue);
                }
            }
            else
            {
                _logger.Info("TeamViewer version: unknown");
            }
        }
    }
}
