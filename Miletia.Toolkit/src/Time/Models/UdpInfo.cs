/*
 * Groups the UDP socket, remote endpoint and NTP packet state for one synchronization attempt.
 */
using System.Net;
using System.Net.Sockets;

namespace Miletia.Toolkit.Time.Models
{
    public class UdpInfo
    {
        public UdpClient UdpClient  { get; set; }

        public IPEndPoint EndPoint  { get; set; }

        public NtpInfo NtpInfo { get; set; }
    }
}
