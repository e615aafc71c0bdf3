using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// One floppy drive in the hardware inventory (the manager accepts and does not store it).
    /// </summary>
    [Serializable]
    public class FloppyDriveModel : HardwareModel
    {
        public string Caption { get; set; }
        public string Description { get; set; }
        public string Manufacturer { get; set; }
        public string Name { get; set; }
        public string Size { get; set; }
        public override string Message { get; set; }
    }
}
