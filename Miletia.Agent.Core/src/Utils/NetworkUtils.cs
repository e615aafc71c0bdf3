/*
 * Gathers network facts for the agent and holds small helpers that format speeds and byte
 * addresses, mask an address down to its network, check IPv4 strings and build an optional proxy
 * from configuration. SetAddress fills the agent's Address, MacAddress, AddressHost, AddressMask
 * and AddressSubNet. With a manager address, it probes each IPv4 address on every up, non-loopback
 * interface with a UDP connect toward the manager, keeps the first that succeeds and retries the
 * scan with pauses. Without a manager address, or when the managed scan finds no DNS server
 * address, it walks every up interface and keeps the last IPv4 address it sees. Interfaces are
 * read fresh on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Miletia.Common.Agent;
using Miletia.Common.Utils;
using Miletia.Toolkit.Logging;

namespace Miletia.Agent.Core.Utils
{
    public static class NetworkUtils
    {
        private const string LoggerName = "MiletiaLogger";

        /// <summary>
        /// Integer division by 1,000,000 truncates, so 1,500,000,000 b/s gives "1500" and anything
        /// under a million gives "0".
        /// </summary>
        public static string SpeedBsToMbs(long speed)
        {
            return string.Format("{0}", speed / 1000 / 1000);
        }

        public static string IpAddress(byte[] ipAddress)
        {
            var output = "";
            for (var i = 0; i < ipAddress.Length; i++)
            {
                if (i != 0)
                    output += ".";
                output += ipAddress[i].ToString();
            }
            return output;
        }

        /// <summary>
        /// Returns "na" when either input is null or empty. Otherwise IPAddress.Parse throws on
        /// text that is not an address, and mixing IPv4 with IPv6 throws from the byte overload.
        /// </summary>
        public static string GetNetworkAddress(string address, string subnetMask)
        {
            if (!string.IsNullOrEmpty(address) && !string.IsNullOrEmpty(subnetMask))
            {
                return GetNetworkAddress(IPAddress.Parse(address), IPAddress.Parse(subnetMask)).ToString();
            }
            return "na";
        }

        /// <summary>
        /// Returns the IP address of the network.
        /// </summary>
        /// <param name="address">Any IP address of the network.</param>
        /// <param name="subnetMask">The subnet mask of the network.</param>
        /// <returns></returns>
        private static IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            var ipAddressBytes = address.GetAddressBytes();
            var subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAddressBytes.Length != subnetMaskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }

            var broadcastAddress = new byte[ipAddressBytes.Length];
            for (var i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAddressBytes[i] & (subnetMaskBytes[i]));
            }

            return new IPAddress(broadcastAddress);
        }

        /// <summary>
        /// Check if provided IP address is valid
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static bool IsIPv4(this string ipAddress)
        {
            // The \b anchors let four dotted octets match anywhere inside the string, so text
            // around them does not fail the check. Each octet alternative limits the value to
            // 0–255.
            string regex = @"\b(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\b";
            var regexIP = new Regex(regex);
            bool ret;
            if (ipAddress == "")
            {
                Logger.GetLogger(typeof(NetworkUtils)).Debug("Ip address is empty");
                ret = false;
            }
            else
            {
                Logger.GetLogger(typeof(NetworkUtils)).Debug("Compare ip " + ipAddress + " with regex " + regex);
                // Addresses in 169.254, the link-local range, are rejected even when they match
                // the pattern.
                ret = regexIP.IsMatch(ipAddress) && !ipAddress.StartsWith("169.254");
            }
            return ret;
        }

        /// <summary>
        /// Set the main network address and physical address
        /// </summary>
        /// <param name="agentService">The current AgentService</param>
        public static void SetAddress(AgentService agentService, string managerAddress = null)
        {
            // A manager address made only of whitespace counts as absent and takes the unmanaged
            // route.
            if (!string.IsNullOrWhiteSpace(managerAddress))
            {
                SetManagedAddress(agentService, managerAddress);
            }
            else
            {
                SetUnManagedAddress(agentService);
            }
        }

        /// <summary>
        /// Get all network interfaces which are "up"
        /// </summary>
        /// <returns>The list of network interfaces which are "up"</returns>
        private static IList<NetworkInterface> GetUpNetworkInterfaces()
        {
            var networkInterfaces = new List<NetworkInterface>();
            var adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var networkInterface in adapters)
            {
                // Keeps only interfaces that are up and not loopback, in the order
                // GetAllNetworkInterfaces returns them.
                if (networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    networkInterfaces.Add(networkInterface);
                }
            }
            return networkInterfaces;
        }

        /// <summary>
        /// Check connection using UdpClient
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="hostNameOrAddress"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        private static bool CheckConnection(IPAddress ipAddress, string hostNameOrAddress, int port)
        {
            if (ipAddress == null)
            {
                throw new ArgumentNullException(nameof(ipAddress));
            }

            Logger.GetLogger(LoggerName).Info($"Check UDP Connection to {hostNameOrAddress}:{port} from IP {ipAddress}");

            // Only IPv4 local addresses are probed, and IPv6 ones return false without a try.
            // Because of this, a successful probe always leaves SetManagedAddress with an address
            // that has a meaningful IPv4Mask.
            if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                Logger.GetLogger(LoggerName).Info($"UDP Connection - Ignore {ipAddress.AddressFamily}");
                return false;
            }

            var isOk = false;
            var localEndpoint = new IPEndPoint(ipAddress, 0);
            try
            {
                // Binding to port 0 lets the system choose a free local port. Connecting a UDP
                // socket sends no datagram, so success means the manager name resolved and could
                // be associated from this local address, not that the manager answered.
                using var udpClient = new UdpClient(localEndpoint);
                udpClient.Connect(hostNameOrAddress, port);
                Logger.GetLogger(LoggerName).Info($"UDP Connection - Successful");
                isOk = true;
            }
            catch (Exception e)
            {
                Logger.GetLogger(LoggerName).Error($"UDP Connection - Failure", e);
            }

            return isOk;
        }

        /// <summary>
        /// Set the main network address and physical address for managed agent
        /// </summary>
        /// <param name="agentService">The current AgentService</param>
        /// <param name="managerAddress">The manager address</param>
        private static void SetManagedAddress(AgentService agentService, string managerAddress)
        {
            if (!string.IsNullOrWhiteSpace(managerAddress))
            {
                Logger.GetLogger(typeof(NetworkUtils)).Debug("Agent IS managed, manager on : " + managerAddress);
                // The do-while repeats the whole interface scan until AddressHost is set or five
                // passes have failed.
                var attempt = 0;
                do
                {
                    var valid = false;
                    try
                    {
                        var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                        foreach (var networkInterface in networkInterfaces)
                        {
                            if (networkInterface.OperationalStatus != OperationalStatus.Up || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                            {
                                Logger.GetLogger(LoggerName).Debug($"Check UDP Connection - Ignore interface {networkInterface.Name} ({networkInterface.NetworkInterfaceType}): {networkInterface.OperationalStatus}");
                                continue;
                            }

                            Logger.GetLogger(LoggerName).Info($"Check UDP Connection - Try with interface {networkInterface.Name}");


                            var ipProperties = networkInterface.GetIPProperties();
                            foreach (var ip in ipProperties.UnicastAddresses)
                            {
                                // The first local address whose probe succeeds is taken, and the
                                // remaining addresses of this interface are skipped.
                                valid = CheckConnection(ip.Address, managerAddress, 1);
                                if (!valid)
                                    continue;

                                // Get main information
                                agentService.Address = ip.Address.ToString();

                                // Get physical address
                                var macAddress = networkInterface.GetPhysicalAddress();
                                agentService.MacAddress = NetworkTools.MacAddress(macAddress);

                                // Get other infos
                                agentService.AddressHost = ipProperties.DnsAddresses.FirstOrDefault(x => x.AddressFamily == ip.Address.AddressFamily)?.ToString();

                                // Get the subnet mask
                                agentService.AddressMask = ip.IPv4Mask.ToString();

                                // AddressHost holds the first DNS server whose address family
                                // matches the chosen address. The subnet is computed only when
                                // that DNS address passes IsIPv4; otherwise AddressSubNet keeps
                                // its previous value while valid stays true.
                                if (!agentService.AddressHost.IsIPv4())
                                    break;
                                agentService.AddressSubNet = NetworkTools.GetNetworkAddress(agentService.Address, agentService.AddressMask);

                                break;
                            }

                            // valid is true here only when a probe on this interface succeeded,
                            // which ends the interface scan.
                            if (valid)
                                break;
                            Logger.GetLogger(LoggerName).Warn($"Check UDP Connection - Trying next interface");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.GetLogger(LoggerName).Error($"Check UDP Connection - An error occurred while trying to retrieve the main network interface.", e);
                    }

                    // A pass fails when no probe succeeded or no DNS server address was found; in
                    // the second case Address and MacAddress from the successful probe remain set.
                    if (!valid || string.IsNullOrEmpty(agentService.AddressHost))
                    {
                        // Over five failed passes, attempt counts from 0 to 5 with a 10-second
                        // sleep after each pass. The scan then ends after about 50 seconds plus
                        // the probe time.
                        if (attempt++ >= 5)
                            continue;

                        Logger.GetLogger(LoggerName).Warn("Check UDP Connection - Wait 10 seconds before retry");
                        Thread.Sleep(10 * 1000);
                    }

                } while (string.IsNullOrEmpty(agentService.AddressHost) && attempt < 5);
            }

            // Falls back to the unmanaged scan, which reassigns the fields for every IPv4 address
            // it finds.
            if (string.IsNullOrEmpty(agentService.AddressHost))
            {
                SetUnManagedAddress(agentService);
            }
        }

        /// <summary>
        /// Set the main network address and physical address for unmanaged agent
        /// </summary>
        /// <param name="agentService">The current AgentService</param>
        private static void SetUnManagedAddress(AgentService agentService)
        {
            Logger.GetLogger(typeof(NetworkUtils)).Debug("Agent IS NOT managed");
            foreach (var networkInterface in GetUpNetworkInterfaces())
            {
                var ipProperties = networkInterface.GetIPProperties();
                foreach (var ip in ipProperties.UnicastAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    // Get main information
                    agentService.Address = ip.Address.ToString();

                    // Get physical address
                    var macAddress = networkInterface.GetPhysicalAddress();
                    agentService.MacAddress = NetworkTools.MacAddress(macAddress);

                    // Get other infos
                    var dnsAddresses = ipProperties.DnsAddresses;
                    // When an interface has no DNS servers, AddressHost keeps its value from an
                    // earlier address or interface.
                    if (dnsAddresses != null && dnsAddresses.Count > 0)
                    {
                        agentService.AddressHost = dnsAddresses[0].ToString();
                    }

                    // Get the subnet mask
                    agentService.AddressMask = ip.IPv4Mask.ToString();

                    // When the DNS address fails IsIPv4, AddressSubNet keeps an earlier value
                    // while the other fields already hold this address's data.
                    if (!agentService.AddressHost.IsIPv4())
                        continue;
                    agentService.AddressSubNet = NetworkTools.GetNetworkAddress(agentService.Address, agentService.AddressMask);
                }
            }
        }

        public static WebProxy GetWebProxy(AgentConfiguration agentConfiguration)
        {
            WebProxy webProxy = null;
            // Returns null when no proxy URL is configured.
            if (!string.IsNullOrEmpty(agentConfiguration.ProxyUrl))
            {
                webProxy = new WebProxy(agentConfiguration.ProxyUrl);
                // Credentials are attached only when a login is set, and the password is passed as
                // configured, even when it is empty.
                if (!string.IsNullOrEmpty(agentConfiguration.ProxyLogin))
                {
                    webProxy.Credentials = new NetworkCredential(agentConfiguration.ProxyLogin, agentConfiguration.ProxyPassword);
                }
            }
            if (webProxy != null)
                Logger.GetLogger(typeof(NetworkUtils)).Info("Proxy used to request: " + webProxy.Address);
            return webProxy;
        }
    }
}
