using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// One modem in the hardware inventory (the manager accepts and does not store it).
    /// </summary>
    [Serializable]
    public class ModemModel : HardwareModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Model { get; set; }
        public string Type { get; set; }
        public override string Message { get; set; }
    }
}
