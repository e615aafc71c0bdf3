/*
 * Serializable hardware-inventory record for a display monitor; it overrides HardwareModel's
 * Message with a settable auto-property.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class MonitorModel : HardwareModel
    {
        public string SerialNumber { get; set; }

        public string Description { get; set; }

        public string Caption { get; set; }

        public string MonitorType { get; set; }

        /// <summary>
        /// The build date is free text rather than a DateTime, so whoever fills the model sets its
        /// format.
        /// </summary>
        public string BuildDate { get; set; }

        public string Manufacturer { get; set; }

        public string Libelle { get; set; }

        public override string Message { get; set; }
    }
}
