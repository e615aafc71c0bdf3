/*
 * Partition record adding letter, type, file system and volume name strings plus 64-bit size and
 * free amounts to the Hardware fields.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
    [Serializable]
    public class DrivePartition : Hardware
    {
        public string Letter { get; set; }
        public string Type { get; set; }
        public string FileSystem { get; set; }
        public string VolumeName { get; set; }
        public Int64 Size { get; set; }
        public Int64 Free { get; set; }
    }
}
