using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory
{
    /// <summary>
    /// Processor reported by a device; Frequency in MHz, Cores the count reported.
    /// </summary>
    [Serializable]
    public class ProcessorPoco : HardwareEntity, IEquatable<ProcessorPoco>
    {
        public virtual int Frequency { get; set; }

        public virtual short Cores { get; set; }

        public virtual string Architecture { get; set; }

        public virtual bool Equals(ProcessorPoco other)
        {
            return Equals((object)other);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && obj is ProcessorPoco other && Frequency == other.Frequency && Cores == other.Cores
                   && Architecture == other.Architecture;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
