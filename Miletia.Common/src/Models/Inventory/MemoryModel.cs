using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// One memory module of the device.
    /// </summary>
    [Serializable]
    public class MemoryModel : HardwareModel
    {

        public override string Message { get; set; }

        public string BankLabel { get; set; }

        public string Description { get; set; }

        public string Info { get; set; }

        public string Manufacturer { get; set; }

        public string MemoryType { get; set; }

        public string Product { get; set; }

        public string SerialNumber { get; set; }

        public string Size { get; set; }

        public string SlotNumber { get; set; }

        public string Speed { get; set; }
    }
}
