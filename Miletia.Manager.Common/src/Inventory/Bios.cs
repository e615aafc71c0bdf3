/*
 * Serializable Bios record adding date, version, type and asset tag to the shared Hardware fields.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
    [Serializable]
    public class Bios : Hardware
    {
        public DateTime Date { get; set; }
        public string Version { get; set; }

        public string Type { get; set; }
        public string AssetTag { get; set; }
    }
}
