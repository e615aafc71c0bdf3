using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory
{
    /// <summary>
    /// Computer system reported by a device; TotalPhysicalMemory is in bytes.
    /// </summary>
    [Serializable]
    public class ComputerPoco : HardwareEntity
    {
        public virtual long TotalPhysicalMemory { get; set; }

        public virtual string TpmVersion { get; set; }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && obj is ComputerPoco other && TotalPhysicalMemory == other.TotalPhysicalMemory && TpmVersion == other.TpmVersion;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
