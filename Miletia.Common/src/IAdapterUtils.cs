/*
 * Contract for network helpers: framework version, netmask lookup, local address selection and
 * network change events. A start and stop pair controls the device network listener that raises
 * those events.
 */
using System.Net.NetworkInformation;
using System;

namespace Miletia.Common
{
    public delegate void DeviceNetworkAddressChangedEventHandler(object sender, EventArgs e);
    public delegate void DeviceNetworkAvailabilityChangedEventHandler(object sender, DisplayNetworkAvailabilityEventArgs e);

    public interface IAdapterUtils
    {
        string GetFrameworkVersion();
        string GetIPv4Netmask(NetworkInterface network, System.Net.IPAddress address);
        /// <summary>
        /// Both overloads report results only through out parameters. managerAddress is optional
        /// and defaults to null.
        /// </summary>
        void SetAddress(out string ipAddress, string managerAddress = null);
        void SetAddress(out string ipAddress, out string physicalAddress, out string dnsAddress, out string netmask, out string networkAddress, string managerAddress = null);
        bool GetIsNetworkAvailable();
        event DeviceNetworkAddressChangedEventHandler DeviceNetworkAddressChanged;
        event DeviceNetworkAvailabilityChangedEventHandler DeviceNetworkAvailabilityChanged;

        /// <summary>
        /// Presumably the two events are raised while the listener runs, so start it before relying
        /// on them.
        /// </summary>
        void StartDeviceNetworkListener();
        void StopDeviceNetworkListener();
        void DeletePreviousAgentVersion();
    }
}
