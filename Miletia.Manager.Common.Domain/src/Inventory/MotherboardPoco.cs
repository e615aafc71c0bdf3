using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory
{
    /// <summary>
    /// Motherboard reported by a device; only the hardware fields are kept.
    /// </summary>
    [Serializable]
    public class MotherboardPoco : HardwareEntity
    {
    }
}
