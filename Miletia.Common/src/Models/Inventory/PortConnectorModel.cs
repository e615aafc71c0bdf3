/*
 * Serializable hardware-inventory record for a physical port connector; it overrides
 * HardwareModel's Message with a settable property.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class PortConnectorModel : HardwareModel
    {
        public string Type { get; set; }

        public string Interface { get; set; }

        public string Name { get; set; }

        public override string Message { get; set; }
    }
}
