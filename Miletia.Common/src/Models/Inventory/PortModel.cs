/*
 * Serializable hardware-inventory record for a port, deriving from HardwareModel.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class PortModel : HardwareModel
    {
        public string Type { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Free is stored as text rather than as a bool, and nothing here interprets it.
        /// </summary>
        public string Free { get; set; }

        public string Description { get; set; }

        public override string Message { get; set; }
    }
}
