using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.Card
{
    /// <summary>
    /// Memory module reported by a device; Size is in bytes.
    /// </summary>
    [Serializable]
    public class CardMemoryPoco : HardwareEntity, IEquatable<CardMemoryPoco>
    {
        public virtual long Size { get; set; }

        public virtual string BankLabel { get; set; }

        public virtual string Description { get; set; }

        public virtual string Type { get; set; }

        public virtual string Speed { get; set; }

        public virtual string SlotNumber { get; set; }

        public virtual string Info { get; set; }

        public virtual bool Equals(CardMemoryPoco other)
        {
            return Equals((object)other);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && obj is CardMemoryPoco other && Size == other.Size && BankLabel == other.BankLabel
                   && Description == other.Description && Type == other.Type && Speed == other.Speed
                   && SlotNumber == other.SlotNumber && Info == other.Info;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
