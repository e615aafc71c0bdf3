/*
 * A Windows service record with six strings, each open to Equals and Like in reporting. Equality
 * compares all six ordinally, and the hash folds them in the same order, with no Entity base state
 * involved. The == and != operators route through the overrides.
 */
using System;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.System
{
    [Serializable]
    public class ServicePoco : Entity, IEquatable<ServicePoco>
    {
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Name { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Description { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string StartMode { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Path { get; set; }

        /// <summary>
        /// Started is stored as a string, so its value is matched as text.
        /// </summary>
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Started { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string TechnicalName { get; set; }

        #region equals

        public virtual bool Equals(ServicePoco other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // If a property is added, it must be added here and in GetHashCode, in matching order,
            // to keep equal objects hashing alike.
            return string.Equals(Name, other.Name) && string.Equals(Description, other.Description) && string.Equals(StartMode, other.StartMode) && string.Equals(Path, other.Path) && string.Equals(Started, other.Started) && string.Equals(TechnicalName, other.TechnicalName);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requiring the same runtime type keeps a subclass from matching a base instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((ServicePoco)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The first field seeds the hash directly, with no base hash, and each later step
                // multiplies by 397 before XORing, wrapping under unchecked.
                int hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (StartMode != null ? StartMode.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Path != null ? Path.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Started != null ? Started.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (TechnicalName != null ? TechnicalName.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(ServicePoco left, ServicePoco right)
        {
            // This resolves to the static object.Equals, which treats two nulls as equal and one
            // null as unequal.
            return Equals(left, right);
        }

        public static bool operator !=(ServicePoco left, ServicePoco right)
        {
            return !Equals(left, right);
        }

        #endregion
    }
}
