using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.Card
{
    /// <summary>
    /// Controller card reported by a device; equal when the hardware fields and the four strings match.
    /// </summary>
    [Serializable]
    public class CardControllerPoco : HardwareEntity, IEquatable<CardControllerPoco>
    {
        public virtual string Caption { get; set; }

        public virtual string Description { get; set; }

        public virtual string HardwareVersion { get; set; }

        public virtual string Type { get; set; }

        public virtual bool Equals(CardControllerPoco other)
        {
            return Equals((object)other);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && obj is CardControllerPoco other && Caption == other.Caption && Description == other.Description
                   && HardwareVersion == other.HardwareVersion && Type == other.Type;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
