/*
 * Monitor record adding Description, Caption, MonitorType, BuildDate, Libelle and Type to
 * Hardware; every added member, the build date included, is a string.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
    [Serializable]
    public class DeviceMonitor : Hardware
    {
        public string Description { get; set; }
        public string Caption { get; set; }
        public string MonitorType { get; set; }
        public string BuildDate { get; set; }
        public string Libelle { get; set; }
        public string Type { get; set; }
    }
}
