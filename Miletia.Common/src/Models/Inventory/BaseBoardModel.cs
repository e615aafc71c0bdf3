/*
 * Serializable hardware-inventory record for the base board; it overrides the Message member
 * inherited from HardwareModel with a plain settable property.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class BaseBoardModel : HardwareModel
    {
        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public override string Message { get; set; }

        public string Name { get; set; }
    }
}
