/*
 * An installed-application record. Its reportable fields carry the operators reporting may use,
 * and the uninstall options are kept out of exports. Equality and hashing use all nine properties
 * and nothing from the Entity base. So two records from different rows with identical fields
 * compare equal and hash alike. The == and != operators route through the overrides.
 */
using System;
using Newtonsoft.Json;
using Miletia.Common.Agent;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.System
{
    [Serializable]
    public class ApplicationInstalledPoco : Entity, IEquatable<ApplicationInstalledPoco>
    {
        /// <summary>
        /// InstallDate has no reporting attribute. As a nullable DateTime, two nulls compare equal
        /// in the check below.
        /// </summary>
        public virtual DateTime? InstallDate { get; set; }
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Architecture { get; set; }
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Description { get; set; }
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Section { get; set; }
        /// <summary>
        /// The size is numeric, so it takes GreaterThan and LessThan instead of Like.
        /// </summary>
        [ReportingOperators(new[] { "Equals", "GreaterThan", "LessThan" })]
        public virtual double InstalledSize { get; set; }

        /// <summary>
        /// This stays out of reporting exports but still counts in equality and hashing.
        /// </summary>
        [NotReportingExportable]
        public virtual UninstallOptions UninstallerOption { get; set; }

        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Publisher { get; set; }
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Name { get; set; }
        [ReportingOperators(new[] { "Equals", "Like" })]
        public virtual string Version { get; set; }

        public virtual bool Equals(ApplicationInstalledPoco other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // InstalledSize is compared with ==, so a NaN size never equals another record's NaN;
            // only the same instance matches itself, through the reference check.
            return InstallDate.Equals(other.InstallDate) && string.Equals(Architecture, other.Architecture) && string.Equals(Description, other.Description) && string.Equals(Section, other.Section) && InstalledSize == other.InstalledSize && UninstallerOption == other.UninstallerOption && string.Equals(Publisher, other.Publisher) && string.Equals(Name, other.Name) && string.Equals(Version, other.Version);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type must match before the typed comparison runs.
            if (obj.GetType() != GetType()) return false;
            return Equals((ApplicationInstalledPoco)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The seed comes from the nullable date: a null InstallDate hashes to 0, and a set
                // one hashes as its DateTime.
                int hashCode = InstallDate.GetHashCode();
                hashCode = (hashCode * 397) ^ (Architecture != null ? Architecture.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Section != null ? Section.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ InstalledSize.GetHashCode();
                // The enum's integer value goes straight into the hash.
                hashCode = (hashCode * 397) ^ (int)UninstallerOption;
                hashCode = (hashCode * 397) ^ (Publisher != null ? Publisher.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Name != null ? Name.GetHashCode() : 0);
                // Nine fields are folded in the same order Equals checks them, and unchecked lets
                // the products wrap instead of throwing.
                hashCode = (hashCode * 397) ^ (Version != null ? Version.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(ApplicationInstalledPoco left, ApplicationInstalledPoco right)
        {
            // Routes through object.Equals, so null operands are handled before the override runs.
            return Equals(left, right);
        }

        public static bool operator !=(ApplicationInstalledPoco left, ApplicationInstalledPoco right)
        {
            return !Equals(left, right);
        }
    }
}
