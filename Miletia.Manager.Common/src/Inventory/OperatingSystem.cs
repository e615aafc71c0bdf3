/*
 * Serializable record of OsAndSp, ProductId and OsName strings, not derived from Hardware.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
    [Serializable]
    public class OperatingSystem
    {
        public string OsAndSp { get; set; }
        public string ProductId { get; set; }
        public string OsName { get; set; }
    }
}
