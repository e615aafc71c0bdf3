using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.Drive
{
    /// <summary>
    /// Disk drive reported by a device; Size and Free are in bytes, Index is null when the agent does not send it.
    /// </summary>
    [Serializable]
    public class DriveDiskPoco : HardwareEntity, IEquatable<DriveDiskPoco>
    {
        public virtual long Size { get; set; }

        public virtual long Free { get; set; }

        public virtual string Name { get; set; }

        public virtual string Description { get; set; }

        public virtual string Type { get; set; }

        public virtual string Version { get; set; }

        public virtual string Status { get; set; }

        public virtual int? Index { get; set; }

        public virtual string InterfaceType { get; set; }

        public virtual bool Equals(DriveDiskPoco other)
        {
            return Equals((object)other);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && obj is DriveDiskPoco other && Size == other.Size && Free == other.Free && Name == other.Name
                   && Description == other.Description && Type == other.Type && Version == other.Version
                   && Status == other.Status && Index == other.Index && InterfaceType == other.InterfaceType;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
