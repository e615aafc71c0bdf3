/*
 * Pointing-device record adding caption, description, type and interface strings to the shared
 * Hardware fields.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
    [Serializable]
    public class DevicePointing : Hardware
    {
        public string Caption { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string Interface { get; set; }
    }
}
