using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// One CD-ROM drive in the hardware inventory.
    /// </summary>
    [Serializable]
    public class CDROMDriveModel : HardwareModel
    {
        public string Caption { get; set; }
        public string Description { get; set; }
        public string Manufacturer { get; set; }
        public string MediaType { get; set; }
        public string Name { get; set; }
        public string RevisionLevel { get; set; }
        public string Size { get; set; }
        public override string Message { get; set; }
    }
}
