/*
 * Serializable description of one network adapter; it extends NetworkBaseModel with gateway, DNS,
 * domain, speed and adapter-kind fields, and NetworkInterfacesModel collects these into a list.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class NetworkInterfaceModel : NetworkBaseModel
    {
        public string AdapterName { get; set; }

        public string Gateway { get; set; }

        public string Dns { get; set; }

        /// <summary>
        /// Dhcp and DnsAuto are separate switches, so addressing and DNS can each be automatic or
        /// static independently.
        /// </summary>
        public bool Dhcp { get; set; }

        public string IpStatus { get; set; }

        public bool DnsAuto { get; set; }

        public string DnsSecondary { get; set; }

        public string Domain { get; set; }

        public string Speed { get; set; }

        /// <summary>
        /// IsPhysicalInterface, IsVirtualInterface and RemovableInterface are independent flags,
        /// and nothing in this class keeps them consistent with one another.
        /// </summary>
        public bool IsPhysicalInterface { get; set; }

        public bool IsHashCompatible { get; set; }

        public bool RemovableInterface { get; set; }

        public bool IsVirtualInterface { get; set; }
    }
}
