/*
 * Abstract base for hardware records that defines value equality over Manufacturer, Model and
 * Serial. The typed Equals compares the three strings. The object overload and both operators lead
 * into it, and GetHashCode mixes the same three fields so equal instances hash alike.
 */
namespace Miletia.Manager.Common.Domain.Common
{
    using System;
    using Miletia.Common.Utils;

    /// <summary>
    /// this POCO allows you to group hardware data together
    /// </summary>
    [Serializable]
    public abstract class HardwareEntity : Entity, IEquatable<HardwareEntity>
    {
        [ReportingOperators("Equals", "Like")]
        public virtual string Manufacturer { get; set; }

        [ReportingOperators("Equals", "Like")]
        public virtual string Model { get; set; }

        [ReportingOperators("Equals", "Like")]
        public virtual string Serial { get; set; }

        /// <summary>
        /// Id is ignored, so two rows with different Ids but identical strings compare equal.
        /// Comparison is ordinal and case-sensitive, and two null values match.
        /// </summary>
        public virtual bool Equals(HardwareEntity other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return string.Equals(Manufacturer, other.Manufacturer) && string.Equals(Model, other.Model)
                   && string.Equals(Serial, other.Serial);
        }

        /// <summary>
        /// Requires the exact same runtime type, so instances of two different subclasses never
        /// compare equal even when their strings match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return this.Equals((HardwareEntity)obj);
        }

        /// <summary>
        /// Null fields contribute 0, so all three null gives 0. Changing any of the three
        /// properties changes the hash.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = this.Manufacturer != null ? this.Manufacturer.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (this.Model != null ? this.Model.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.Serial != null ? this.Serial.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Goes through the static object.Equals, which returns true for two nulls and false for
        /// one null before calling the virtual Equals(object).
        /// </summary>
        public static bool operator ==(HardwareEntity left, HardwareEntity right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(HardwareEntity left, HardwareEntity right)
        {
            return !Equals(left, right);
        }
    }
}
