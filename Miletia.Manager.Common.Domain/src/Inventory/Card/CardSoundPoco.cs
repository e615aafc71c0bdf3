using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.Card
{
    /// <summary>
    /// Sound card reported by a device.
    /// </summary>
    [Serializable]
    public class CardSoundPoco : HardwareEntity, IEquatable<CardSoundPoco>
    {
        public virtual string Description { get; set; }

        public virtual string State { get; set; }

        public virtual bool Equals(CardSoundPoco other)
        {
            return Equals((object)other);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && obj is CardSoundPoco other && Description == other.Description && State == other.State;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
