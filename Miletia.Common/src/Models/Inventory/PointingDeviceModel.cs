/*
 * Serializable hardware-inventory record for a pointing device, with descriptive text fields and a
 * settable override of HardwareModel's Message.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class PointingDeviceModel : HardwareModel
    {
        public string Caption { get; set; }

        public string Description { get; set; }

        public string Type { get; set; }

        public string Interface { get; set; }

        public string Manufacturer { get; set; }

        public override string Message { get; set; }
    }
}
