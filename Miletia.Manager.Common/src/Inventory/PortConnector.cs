/*
 * Port-connector record adding type and interface strings to the Hardware fields.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
    [Serializable]
    public class PortConnector : Hardware
    {
        public string Type { get; set; }
        public string Interface { get; set; }
    }
}
