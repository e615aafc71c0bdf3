using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.Card
{
    /// <summary>
    /// Video card reported by a device; MemoryQuantity is in bytes.
    /// </summary>
    [Serializable]
    public class CardVideoPoco : HardwareEntity, IEquatable<CardVideoPoco>
    {
        public virtual string Chipset { get; set; }

        public virtual long MemoryQuantity { get; set; }

        public virtual string Resolution { get; set; }

        public virtual string Description { get; set; }

        public virtual bool Equals(CardVideoPoco other)
        {
            return Equals((object)other);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && obj is CardVideoPoco other && Chipset == other.Chipset && MemoryQuantity == other.MemoryQuantity
                   && Resolution == other.Resolution && Description == other.Description;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
