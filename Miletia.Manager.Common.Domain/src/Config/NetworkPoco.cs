/*
 * Describes one network adapter's addressing for an agent, keeping every value as a string except
 * the Dhcp and DnsAuto flags. Equality compares every listed property, while the hash uses only
 * SettingId, MacAddress and IpAddress. Those three are among the compared fields, so equal
 * networks always hash alike, and hash-based collections treat them as duplicates.
 */
using System;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Config
{
	[Serializable()]
	public  class NetworkPoco : Entity, IEquatable<NetworkPoco>
	{
		[ReportingOperators("Equals", "Like")]
		public virtual string AdapterName { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string IpAddress { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string Netmask { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string NetworkAddress { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string Gateway { get; set; }

        [ReportingOperators("Equals", "Like")]
        public virtual string Dns { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string MacAddress { get; set; }

		[ReportingOperators("Equals")]
		public virtual bool Dhcp { get; set; }

		[ReportingOperators("Equals")]
		public virtual string IpStatus { get; set; }

		[ReportingOperators("Equals")]
		public virtual bool DnsAuto { get; set; }

		[ReportingOperators("Equals", "Like")]
		public virtual string DnsSecondary { get; set; }
        [NotReportingExportable]
        public virtual string Domain { get; set; }
        [NotReportingExportable]
	    public virtual string SettingId { get; set; }
	    [ReportingOperators("Equals", "Like", "GreaterThan", "LessThan")]
	    public virtual string Speed { get; set; }
	    public NetworkPoco()
		{
		}

        /// <summary>
        /// Two networks are equal when all their values match (Id is not compared), so an
        /// inventory's networks are merged as its other lists are.
        /// </summary>
        public virtual bool Equals(NetworkPoco other)
        {
            // Strings compare with ordinal, case-sensitive ==, and two nulls count as equal. For
            // example, MacAddress "AA-BB" differs from "aa-bb", and Speed "100" differs from
            // "100.0".
            return other != null && AdapterName == other.AdapterName && IpAddress == other.IpAddress && Netmask == other.Netmask
                   && NetworkAddress == other.NetworkAddress && Gateway == other.Gateway && Dns == other.Dns && MacAddress == other.MacAddress
                   && Dhcp == other.Dhcp && IpStatus == other.IpStatus && DnsAuto == other.DnsAuto && DnsSecondary == other.DnsSecondary
                   && Domain == other.Domain && SettingId == other.SettingId && Speed == other.Speed;
        }

        public override bool Equals(object obj)
        {
            // A null argument, or an object that is not a NetworkPoco, becomes null through as,
            // which the typed overload rejects, so the result is false rather than an exception.
            return Equals(obj as NetworkPoco);
        }

        public override int GetHashCode()
        {
            return (SettingId + "|" + MacAddress + "|" + IpAddress).GetHashCode();
        }
	}
}
