/*
 * A monitor inventory record with five string properties, each open to Equals and Like in
 * reporting. Equality and hashing both start from the base hardware type and then fold in the five
 * strings in a fixed order. That keeps equal instances hashing alike when the base Equals and
 * GetHashCode agree. The operators delegate to the same overrides.
 */
using System;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.Device
{
    [Serializable]
    public class DeviceMonitorPoco : HardwareEntity, IEquatable<DeviceMonitorPoco>
    {
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Description { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Caption { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string MonitorType { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string BuildDate { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Libelle { get; set; }
        /// <summary>
        /// Libelle counts in both equality and the hash, just like the other four strings.
        /// </summary>
        public virtual bool Equals(DeviceMonitorPoco other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // The static string.Equals is ordinal and case-sensitive, and it treats two nulls as
            // equal. So "abc" and "ABC" differ, while two null Captions match.
            return base.Equals(other) && string.Equals(Description, other.Description) && string.Equals(Caption, other.Caption) && string.Equals(MonitorType, other.MonitorType) && string.Equals(BuildDate, other.BuildDate) && string.Equals(Libelle, other.Libelle);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requiring the same runtime type keeps equality symmetric between this type and any
            // subclass.
            if (obj.GetType() != GetType()) return false;
            return Equals((DeviceMonitorPoco)obj);
        }

        public override int GetHashCode()
        {
            // Field order matters here: each step multiplies the running hash by 397 before XORing
            // in the next field. Swapping the Description and Caption values therefore usually
            // gives a different hash.
            unchecked
            {
                int hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Caption != null ? Caption.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (MonitorType != null ? MonitorType.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (BuildDate != null ? BuildDate.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Libelle != null ? Libelle.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(DeviceMonitorPoco left, DeviceMonitorPoco right)
        {
            // Two null operands compare equal and one null compares unequal, so neither side needs
            // a null guard before ==.
            return Equals(left, right);
        }

        public static bool operator !=(DeviceMonitorPoco left, DeviceMonitorPoco right)
        {
            return !Equals(left, right);
        }
    }
}
