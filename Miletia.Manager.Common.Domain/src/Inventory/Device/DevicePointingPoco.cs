/*
 * A pointing-device inventory record with four strings open to Equals and Like in reporting.
 * Equality requires the base hardware equality plus an ordinal match of all four strings. The hash
 * starts from the base hash and folds in the same strings in the same order. The operators route
 * through the overrides.
 */
using System;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.Device
{
    [Serializable]
    public class DevicePointingPoco : HardwareEntity, IEquatable<DevicePointingPoco>
    {
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Caption { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Description { get; set; }
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Type { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Interface { get; set; }
        public virtual bool Equals(DevicePointingPoco other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // If a field is added to this type, it must go into both this check and GetHashCode,
            // or equal instances could hash differently.
            return base.Equals(other) && string.Equals(Caption, other.Caption) && string.Equals(Description, other.Description) && string.Equals(Type, other.Type) && string.Equals(Interface, other.Interface);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // GetType is used rather than an is-test, so only exactly DevicePointingPoco instances
            // are compared field by field.
            if (obj.GetType() != GetType()) return false;
            return Equals((DevicePointingPoco)obj);
        }

        public override int GetHashCode()
        {
            // A null string adds 0 to its step, so null and a string whose hash is 0 add the same
            // amount, although Equals still tells them apart.
            unchecked
            {
                int hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ (Caption != null ? Caption.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Type != null ? Type.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Interface != null ? Interface.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(DevicePointingPoco left, DevicePointingPoco right)
        {
            // This falls back to object.Equals(left, right), which handles nulls before calling
            // the override.
            return Equals(left, right);
        }

        public static bool operator !=(DevicePointingPoco left, DevicePointingPoco right)
        {
            return !Equals(left, right);
        }
    }
}
