using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.Drive
{
    /// <summary>
    /// CD-ROM drive reported by a device; Size is kept as reported.
    /// </summary>
    [Serializable]
    public class DriveCdromPoco : HardwareEntity, IEquatable<DriveCdromPoco>
    {
        public virtual string Caption { get; set; }

        public virtual string Description { get; set; }

        public virtual string RevisionLevel { get; set; }

        public virtual string MediaType { get; set; }

        public virtual int Size { get; set; }

        public virtual bool Equals(DriveCdromPoco other)
        {
            return Equals((object)other);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && obj is DriveCdromPoco other && Caption == other.Caption && Description == other.Description
                   && RevisionLevel == other.RevisionLevel && MediaType == other.MediaType && Size == other.Size;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
