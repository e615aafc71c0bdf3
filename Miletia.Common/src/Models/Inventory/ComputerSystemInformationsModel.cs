using System;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// Computer system of the device; TotalPhysicalMemory is in bytes.
    /// </summary>
    [Serializable]
    public class ComputerSystemInformationsModel : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public string ManufacturerOnly { get; set; }

        public string ProductName { get; set; }

        public string SerialNumber { get; set; }

        public long TotalPhysicalMemory { get; set; }

        public string TpmVersion { get; set; }
    }
}
