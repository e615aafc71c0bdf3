using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// One partition of the device.
    /// </summary>
    [Serializable]
    public class PartitionModel : HardwareModel
    {

        public override string Message { get; set; }

        public int? DiskIndex { get; set; }

        public string DiskName { get; set; }

        public int? Index { get; set; }

        public string Letter { get; set; }

        public string VolumeName { get; set; }

        public string FileSystem { get; set; }

        public string Type { get; set; }

        public string FreeSpace { get; set; }

        public string TotalSize { get; set; }

        public bool SystemPartition { get; set; }

        public ProtectionStatus ProtectionStatus { get; set; }
    }
}
