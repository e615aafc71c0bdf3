/*
 * Serializable hardware-inventory record of BIOS identity and version details, derived from
 * HardwareModel, whose Message member it overrides with a settable auto-property.
 */
using System;
using Miletia.Common.Agent;

namespace Miletia.Common.Models.Inventory
{
    [Serializable]
    public class BiosModel : HardwareModel
    {
        public string SerialNumber { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string VersionBios { get; set; }

        /// <summary>
        /// Held as a raw long; nothing in this class converts it to a date.
        /// </summary>
        public long DateBios { get; set; }

        public string Type { get; set; }

        public string AssetTag { get; set; }

        public override string Message { get; set; }
    }
}
