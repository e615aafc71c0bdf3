/*
 * Serializable hardware-inventory record for an installed printer with its driver and port.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class PrinterModel : HardwareModel
    {
        public string Name { get; set; }

        public string Driver { get; set; }

        public string Port { get; set; }

        /// <summary>
        /// Ready is a plain flag that stays false until it is set.
        /// </summary>
        public bool Ready { get; set; }

        public override string Message { get; set; }
    }
}
