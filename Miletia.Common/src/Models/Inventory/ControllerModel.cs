using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// One controller card in the hardware inventory.
    /// </summary>
    [Serializable]
    public class ControllerModel : HardwareModel
    {
        public string Caption { get; set; }
        public string Description { get; set; }
        public string Manufacturer { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string HardwareVersion { get; set; }
        public override string Message { get; set; }
    }
}
