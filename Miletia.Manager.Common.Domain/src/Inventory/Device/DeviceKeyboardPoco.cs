/*
 * A keyboard inventory record. Each of its four descriptive strings is tagged with the comparison
 * operators reporting may apply to it. Equality adds an ordinal, case-sensitive check of those
 * strings on top of the base hardware type's equality. The hash folds the same strings into the
 * base hash, so equal instances hash alike as long as the base pair is consistent. The == and !=
 * operators go through these overrides.
 */
using System;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.Device
{
    [Serializable]
    public class DeviceKeyboardPoco : HardwareEntity, IEquatable<DeviceKeyboardPoco>
    {
        /// <summary>
        /// This is the only property here that also lists GreaterThan and LessThan; the other three
        /// allow only Equals and Like.
        /// </summary>
        [ReportingOperators(new[] { "Equals", "Like", "GreaterThan", "LessThan" })]
        public virtual string NbFunctionKeys { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Caption { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Description { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Type { get; set; }

        public virtual bool Equals(DeviceKeyboardPoco other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Ordering means the string checks run only if the base equality holds.
            return base.Equals(other) && string.Equals(NbFunctionKeys, other.NbFunctionKeys) && string.Equals(Caption, other.Caption) && string.Equals(Description, other.Description) && string.Equals(Type, other.Type);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact runtime type is required, so a subclass instance never equals a plain
            // DeviceKeyboardPoco, even with identical fields.
            if (obj.GetType() != GetType()) return false;
            return Equals((DeviceKeyboardPoco)obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-by-397 steps wrap on overflow instead of throwing. With
            // a base hash of 1 and all four strings null, the chain gives 397, 157609, 62570773,
            // then wraps to -929206895.
            unchecked
            {
                int hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ (NbFunctionKeys != null ? NbFunctionKeys.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Caption != null ? Caption.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Type != null ? Type.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(DeviceKeyboardPoco left, DeviceKeyboardPoco right)
        {
            // This resolves to the static object.Equals: two nulls are equal, one null is not, and
            // otherwise the overridden Equals(object) decides.
            return Equals(left, right);
        }

        public static bool operator !=(DeviceKeyboardPoco left, DeviceKeyboardPoco right)
        {
            return !Equals(left, right);
        }
    }
}
