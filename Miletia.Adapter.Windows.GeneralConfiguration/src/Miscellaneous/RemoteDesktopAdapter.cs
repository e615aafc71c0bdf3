/*
 * Reports the Remote Desktop state of the local machine from three sources: the Terminal Server
 * registry key, the termservice service, and the RDP-Tcp listener settings. One registry key stays
 * open for the whole method, and the enable flag, NLA flag and port are read from it. The running
 * state comes from the service controller, and availability comes from a port check. Each finding
 * is logged as soon as it is read.
 */
namespace Miletia.Adapter.Windows.GeneralConfiguration.Miscellaneous
{
    using System.ServiceProcess;
    using Miletia.Common.Models.GeneralConfiguration.Miscellaneous;
    using Miletia.Common.Windows;
    using Miletia.Common.Windows.RegistryUtils;

    /// <summary>
    /// RDP adapter.
    /// </summary>
    internal class RemoteDesktopAdapter : RemoteServiceAdapter<RemoteDesktopInfo>
    {
        private const string REMOTE_DESKTOP_SERVICE_NAME = "termservice";

        /// <inheritdoc/>
        internal override RemoteDesktopInfo GetInfo()
        {
            RemoteDesktopInfo result = new RemoteDesktopInfo();
            using (var key = _localMachine.OpenKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server"))
            {
                var value = key.GetValue("fDenyTSConnections");
                if (value is int intValue)
                {
                    // fDenyTSConnections is a deny flag, so 0 means connections are allowed; any
                    // other number, a missing value or a non-int type leaves Enabled untouched.
                    if (intValue == 0)
                    {
                        result.Enabled = true;
                    }
                }

                _logger.Info("RDP enabled: " + (result.Enabled ? "yes" : "no"));

                var service = UtilsWin.GetService(REMOTE_DESKTOP_SERVICE_NAME);
                if (service != null)
                {
                    // If the service is not found, ServiceRunning keeps its initial value.
                    result.ServiceRunning = service.Status == ServiceControllerStatus.Running;
                }

                _logger.Info("RDP service running: " + (result.ServiceRunning ? "yes" : "no"));

                var keyNetworkInterfaceCard = key.OpenKey(@"WinStations\RDP-Tcp");
                if (keyNetworkInterfaceCard != null)
                {
                    var authenticationValue = keyNetworkInterfaceCard.GetValue("UserAuthentication");
                    // Equals(1) compares against a boxed int, so a 1 stored as a string or another
                    // type does not count as NLA enabled.
                    if (authenticationValue != null && authenticationValue.Equals(1))
                    {
                        result.NLAEnabled = true;
                    }

                    var portValue = keyNetworkInterfaceCard.GetValue("PortNumber");
                    if (portValue is int portNumber)
                    {
                        result.Port = portNumber;
                        _logger.Info($"RDP listening port: {result.Port}");
                        // FeatureAvailable is assigned only when PortNumber is an int, and then
                        // takes whatever UtilsWin.CheckPortIsActive reports for that port.
                        result.FeatureAvailable = UtilsWin.CheckPortIsActive(portNumber);
                    }
                }
                _logger.Info("RDP NLA enabled: " + (result.NLAEnabled ? "yes" : "no"));
                _logger.Info("RDP available: " + (result.FeatureAvailable ? "yes" : "no"));
            }

            return result;
        }
    }
}
