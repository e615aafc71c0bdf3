/*
 * A Windows hotfix (QFE) record with seven strings, each open to Equals and Like in reporting.
 * Equality and hashing use all seven strings and nothing from the Entity base. So records with
 * matching text compare equal whatever their base state. The == and != operators route through the
 * overrides.
 */
using System;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.System
{
    [Serializable]
    public class QfePoco : Entity, IEquatable<QfePoco>
    {
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string HotFixId { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string InstalledBy { get; set; }

        /// <summary>
        /// InstalledOn is a string, so comparisons on it are textual rather than by date.
        /// </summary>
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string InstalledOn { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Description { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Name { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string OldVersion { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string NewVersion { get; set; }

        #region equals

        public virtual bool Equals(QfePoco other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // The check is ordinal and case-sensitive, and two nulls in the same field count as a
            // match.
            return string.Equals(HotFixId, other.HotFixId) && string.Equals(InstalledBy, other.InstalledBy) && string.Equals(InstalledOn, other.InstalledOn) && string.Equals(Description, other.Description) && string.Equals(Name, other.Name) && string.Equals(OldVersion, other.OldVersion) && string.Equals(NewVersion, other.NewVersion);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Only an object of exactly this runtime type reaches the field comparison.
            if (obj.GetType() != GetType()) return false;
            return Equals((QfePoco)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null field adds 0 at its step, so a record with all seven strings null hashes
                // to 0: every step is 0 * 397 XOR 0.
                int hashCode = (HotFixId != null ? HotFixId.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (InstalledBy != null ? InstalledBy.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (InstalledOn != null ? InstalledOn.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (OldVersion != null ? OldVersion.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (NewVersion != null ? NewVersion.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(QfePoco left, QfePoco right)
        {
            // object.Equals handles null operands first, then calls the Equals(object) override.
            return Equals(left, right);
        }

        public static bool operator !=(QfePoco left, QfePoco right)
        {
            return !Equals(left, right);
        }

        #endregion
    }
}
