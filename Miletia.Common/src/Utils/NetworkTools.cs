using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Miletia.Common.Agent;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Network helpers: web requests through the agent proxy, address arithmetic and formatting.
    /// </summary>
    public static class NetworkTools
    {
        public static HttpWebRequest CreateWebRequest(string url, IWebProxy proxy)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (proxy != null)
            {
                request.Proxy = proxy;
            }
            return request;
        }

        /// <summary>
        /// The proxy set in the agent configuration, or null when none is set.
        /// </summary>
        public static WebProxy GetWebProxy(IAgentConfiguration configuration)
        {
            if (configuration == null || string.IsNullOrWhiteSpace(configuration.ProxyUrl))
            {
                return null;
            }

            var proxy = new WebProxy(configuration.ProxyUrl);
            if (!string.IsNullOrEmpty(configuration.ProxyLogin))
            {
                proxy.Credentials = new NetworkCredential(configuration.ProxyLogin, configuration.ProxyPassword);
            }
            return proxy;
        }

        public static IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            var addressBytes = address.GetAddressBytes();
            var maskBytes = subnetMask.GetAddressBytes();
            if (addressBytes.Length != maskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }
            return new IPAddress(addressBytes.Select((b, i) => (byte)(b & maskBytes[i])).ToArray());
        }

        public static string GetNetworkAddress(string address, string subnetMask)
        {
            return GetNetworkAddress(System.Net.IPAddress.Parse(address), System.Net.IPAddress.Parse(subnetMask)).ToString();
        }

        /// <summary>
        /// IPv4 addresses from first to last, both included.
        /// </summary>
        public static IEnumerable<IPAddress> GetIPRange(IPAddress first, IPAddress last)
        {
            var from = ToUInt32(first);
            var to = ToUInt32(last);
            for (var value = (ulong)from; value <= to; value++)
            {
                var bytes = BitConverter.GetBytes((uint)value);
                Array.Reverse(bytes);
                yield return new IPAddress(bytes);
            }
        }

        /// <summary>
        /// True for a host name, false for an IP address or an empty value.
        /// </summary>
        public static bool CheckExternalAddress(string address)
        {
            return !string.IsNullOrWhiteSpace(address) && Uri.CheckHostName(address.Trim()) == UriHostNameType.Dns;
        }

        /// <summary>
        /// Throws a SocketException (TimedOut when the time runs out) when host:port does not
        /// accept a TCP connection.
        /// </summary>
        public static void CheckRemoteConnection(string host, int port, TimeSpan timeout)
        {
            using (var client = new TcpClient())
            {
                var connect = client.ConnectAsync(host, port);
                if (!connect.Wait(timeout))
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }
            }
        }

        /// <summary>
        /// MAC address as upper-case hex pairs separated by colons.
        /// </summary>
        public static string MacAddress(PhysicalAddress address)
        {
            return string.Join(":", address.GetAddressBytes().Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Speed in bits per second, shown in megabits.
        /// </summary>
        public static string Speed(long speed)
        {
            return $"{speed / 1000 / 1000}";
        }

        public static string IPAddress(byte[] address)
        {
            return string.Join(".", address);
        }

        private static uint ToUInt32(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }
    }
}
