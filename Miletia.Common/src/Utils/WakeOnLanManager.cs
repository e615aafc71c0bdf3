using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Miletia.Common.Utils
{
    /// <summary>
    /// Wakes a device on the local network with a Wake-on-LAN magic packet.
    /// </summary>
    public static class WakeOnLanManager
    {
        /// <summary>
        /// Broadcasts the magic packet (6 x 0xFF then 16 times the address) on UDP port 9. The
        /// address is 12 hex digits, with or without ':' or '-' separators.
        /// </summary>
        public static void WakeUp(string macAddress)
        {
            var hex = new string(macAddress.Where(Uri.IsHexDigit).ToArray());
            if (hex.Length != 12)
            {
                throw new ArgumentException($"Invalid MAC address: {macAddress}", nameof(macAddress));
            }
            var mac = Enumerable.Range(0, 6).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            var packet = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(x => x)).ToArray();
            using (var client = new UdpClient())
            {
                client.EnableBroadcast = true;
                client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, 9));
            }
        }
    }
}
