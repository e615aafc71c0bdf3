/*
 * A printer inventory record: two strings plus a bool, all open to Equals and Like in reporting.
 * Equality builds on the base hardware equality, and the hash builds on the base hash with the
 * same three fields, so the two stay consistent.
 */
using System;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.Device
{
    [Serializable]
    public class DevicePrinterPoco : HardwareEntity, IEquatable<DevicePrinterPoco>
    {
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Driver { get; set; }
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Port { get; set; }

        /// <summary>
        /// Ready is a bool, yet it lists Like along with Equals, as the strings do.
        /// </summary>
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual bool Ready { get; set; }

        public virtual bool Equals(DevicePrinterPoco other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // The bool is compared by value, with no null case.
            return base.Equals(other) && string.Equals(Driver, other.Driver) && string.Equals(Port, other.Port) && Ready.Equals(other.Ready);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((DevicePrinterPoco)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ (Driver != null ? Driver.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Port != null ? Port.GetHashCode() : 0);
                // A bool hashes to 1 for true and 0 for false. With a base hash of 0 and both
                // strings null, a ready printer hashes to 1 and an idle one to 0.
                hashCode = (hashCode * 397) ^ Ready.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(DevicePrinterPoco left, DevicePrinterPoco right)
        {
            // Delegates to object.Equals, which treats two nulls as equal.
            return Equals(left, right);
        }

        public static bool operator !=(DevicePrinterPoco left, DevicePrinterPoco right)
        {
            return !Equals(left, right);
        }
    }
}
