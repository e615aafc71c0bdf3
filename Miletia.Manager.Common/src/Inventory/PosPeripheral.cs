/*
 * PosPeripheral record adding last connection date, a boolean state, device category, an
 * installation date kept as a string, interface and firmware revision to Hardware.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
    public class PosPeripheral : Hardware
    {
        public DateTime LastConnectionDate { get; set; }
        public bool State { get; set; }
        public string DeviceCategory { get; set; }
        public string InstallationDate { get; set; }
        public string Interface { get; set; }
        public string FirmwareRevision { get; set; }
    }
}
