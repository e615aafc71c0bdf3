/*
 * Processor record adding a 32-bit frequency, a 16-bit core count and an architecture string to
 * Hardware.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
    [Serializable]
    public class Processor : Hardware
    {
        public Int32 Frequency { get; set; }
        public Int16 Cores { get; set; }
        public string Architecture { get; set; }
    }
}
