using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// One physical disk in the hardware inventory; Size is free text (megabytes from older agents, bytes since 2.4.0).
    /// </summary>
    [Serializable]
    public class DiskDriveModel : HardwareModel
    {
        public string Description { get; set; }
        public int? Index { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string InterfaceType { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string SerialNumber { get; set; }
        public string Size { get; set; }
        public string Status { get; set; }
        public string Version { get; set; }
        public override string Message { get; set; }
    }
}
