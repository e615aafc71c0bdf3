using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Miletia.Common.Logging;

namespace Miletia.Common.Windows
{
    /// <summary>
    /// A network adapter that takes part in the device identity.
    /// </summary>
    public class HashableAdapter
    {
        public string Name { get; set; }
        public string IPv4Address { get; set; }
        public string IPv6Address { get; set; }
        public string MACAddress { get; set; }

        /// <summary>
        /// True for a physical (PCI or USB) adapter, false for a virtual one.
        /// </summary>
        public bool HardwareAdapter { get; set; }

        /// <summary>
        /// True for an adapter that can be unplugged (USB).
        /// </summary>
        public bool RemovableAdapter { get; set; }
    }

    /// <summary>
    /// Lists the network adapters that identify the device: those with a MAC address, loopback
    /// and tunnels left out.
    /// </summary>
    public class NetworkSearcher
    {
        public HashableAdapter[] GetHashableAdapters()
        {
            // Maps each adapter GUID to its plug and play id, which tells the bus it sits on.
            var pnpDeviceIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var row in UtilsWMI.GetWmiObject("Win32_NetworkAdapter") ?? new List<Dictionary<string, string>>())
                {
                    if (row.TryGetValue("GUID", out var guid) && !string.IsNullOrEmpty(guid) && row.TryGetValue("PNPDeviceID", out var pnp))
                    {
                        pnpDeviceIds[guid] = pnp ?? string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(this).Warn("Unable to read the network adapters from WMI", ex);
            }

            var adapters = new List<HashableAdapter>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var mac = nic.GetPhysicalAddress().GetAddressBytes();
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                    || mac.Length == 0)
                {
                    continue;
                }

                var addresses = nic.GetIPProperties().UnicastAddresses.Select(x => x.Address).ToArray();
                pnpDeviceIds.TryGetValue(nic.Id, out var pnpDeviceId);
                pnpDeviceId = pnpDeviceId ?? string.Empty;
                adapters.Add(new HashableAdapter
                {
                    Name = nic.Description,
                    MACAddress = string.Join(":", mac.Select(x => x.ToString("X2"))),
                    IPv4Address = addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork)?.ToString(),
                    IPv6Address = addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetworkV6)?.ToString(),
                    HardwareAdapter = pnpDeviceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) || pnpDeviceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase),
                    RemovableAdapter = pnpDeviceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)
                });
            }

            return adapters.ToArray();
        }
    }
}
