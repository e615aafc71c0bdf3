/*
 * A flat, mutable record of one agent: its identity, host and network details, enrollment and
 * check-in times, licence and OS type, and feature flags. It has no behaviour of its own and no
 * constructor, so every field starts at its type's default.
 */
using System;
using Miletia.Common;
using Miletia.Manager.Common.Domain.Config;

namespace Miletia.Manager.Common.Domain.Common
{
    public class AgentInfoLight
    {
        public int Id { get; set; }
        /// <summary>
        /// The Guid identifier is kept alongside the int Id, so callers can look an agent up by
        /// either one.
        /// </summary>
        public Guid AgentIdentifier { get; set; }
        public string MachineName { get; set; }
        public string MacAddress { get; set; }
        /// <summary>
        /// This is a single string beside the single-address property, and the same pairing is used
        /// for IpAddresses and NetworkAddresses.
        /// </summary>
        public string MacAddresses { get; set; }
        public string Product { get; set; }
        public string OsType { get; set; }
        public string OsName { get; set; }
        public string IpAddress { get; set; }
        public string IpAddresses { get; set; }
        public string Netmask { get; set; }
        public string NetworkAddress { get; set; }
        public string NetworkAddresses { get; set; }
        public bool IsOnline { get; set; }
        public EnrollementState EnrollementState { get; set; }
        public DateTime EnrollementDate { get; set; }
        public DateTime LastCheckIn { get; set; }
        public DateTime CreateDate { get; set; }
        public bool WriteFilterEnabled { get; set; }
        public string WriteFilterType { get; set; }
        public bool Selected { get; set; }
        public string DaVersion { get; set; }
        public bool MaintenanceEnabled { get; set; }
        public bool IsLocalServer { get; set; }
        public bool WriteFiltersAvailable { get; set; }
        public bool InventoryEnabled { get; set; }
        public bool VncAccess { get; set; }
        public LicenseType License { get; set; }
        public OperatingSystemType OperatingSystemType { get; set; }
    }
}
