/*
 * Serializable memory record adding a 64-bit size plus bank label, type, speed, slot number and
 * info strings to the Hardware fields.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
    [Serializable]
    public class CardMemory : Hardware
    {
        public Int64 Size { get; set; }
        public string BankLabel { get; set; }
        public string Type { get; set; }
        public string Speed { get; set; }
        public string SlotNumber { get; set; }
        public string Info { get; set; }
    }
}
