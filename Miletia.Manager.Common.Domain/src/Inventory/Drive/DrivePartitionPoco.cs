using System;
using Miletia.Common.Models.Inventory;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.Drive
{
    /// <summary>
    /// Partition reported by a device; Size and Free are in bytes, the indexes are null when unknown.
    /// </summary>
    [Serializable]
    public class DrivePartitionPoco : HardwareEntity, IEquatable<DrivePartitionPoco>
    {
        public virtual string Letter { get; set; }

        public virtual string Type { get; set; }

        public virtual string FileSystem { get; set; }

        public virtual string VolumeName { get; set; }

        public virtual long Size { get; set; }

        public virtual long Free { get; set; }

        public virtual ProtectionStatus ProtectionStatus { get; set; }

        public virtual int? DiskIndex { get; set; }

        public virtual int? Index { get; set; }

        public virtual bool? SystemPartition { get; set; }

        public virtual bool Equals(DrivePartitionPoco other)
        {
            return Equals((object)other);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && obj is DrivePartitionPoco other && Letter == other.Letter && Type == other.Type
                   && FileSystem == other.FileSystem && VolumeName == other.VolumeName && Size == other.Size && Free == other.Free
                   && ProtectionStatus == other.ProtectionStatus && DiskIndex == other.DiskIndex && Index == other.Index
                   && SystemPartition == other.SystemPartition;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
