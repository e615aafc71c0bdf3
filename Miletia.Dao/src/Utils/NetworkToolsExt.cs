/*
 * Subnet arithmetic on IPAddress values: the broadcast address of a network, and a same-subnet
 * test built on the NetworkTools network-address helper.
 */
using System;
using System.Net;

namespace Miletia.Dao.Utils
{
    public static class NetworkToolsExt
    {
        public static IPAddress GetBroadcastAddress(this IPAddress address, IPAddress subnetMask)
        {
            var ipAdressBytes = address.GetAddressBytes();
            var subnetMaskBytes = subnetMask.GetAddressBytes();

            // Mixing an IPv4 address with an IPv6 mask, or the reverse, gives byte arrays of
            // different length and is rejected here.
            if (ipAdressBytes.Length != subnetMaskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }

            var broadcastAddress = new byte[ipAdressBytes.Length];
            for (var i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte) (ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
            }
            return new IPAddress(broadcastAddress);
        }

        /// <summary>
        /// Both addresses are reduced to their network address with the same mask, and the result
        /// is true only if those match. The instance being extended is address2.
        /// </summary>
        public static bool IsInSameSubnet(this IPAddress address2, IPAddress address, IPAddress subnetMask)
        {
            var network1 = Miletia.Common.Utils.NetworkTools.GetNetworkAddress(address, subnetMask);
            var network2 = Miletia.Common.Utils.NetworkTools.GetNetworkAddress(address2, subnetMask);

            return network1.Equals(network2);
        }
    }
}
