/*
 * A running-application entity with no fields of its own. Its equality holds no field comparison,
 * so any two instances of the same runtime type compare equal through Equals(object) and ==, and
 * every instance hashes to 0.
 */
using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.System
{
    [Serializable]
    public class ApplicationRunningPoco : Entity, IEquatable<ApplicationRunningPoco>
    {
        public virtual bool Equals(ApplicationRunningPoco other)
        {
            return true;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            // The typed overload returns true, so the type check above is the only thing that
            // tells instances apart.
            return Equals((ApplicationRunningPoco)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A constant hash fits the equality above: every same-type instance is equal, so a
                // hash set keeps at most one of them.
                return 0;
            }
        }

        public static bool operator ==(ApplicationRunningPoco left, ApplicationRunningPoco right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ApplicationRunningPoco left, ApplicationRunningPoco right)
        {
            return !Equals(left, right);
        }
    }
}
