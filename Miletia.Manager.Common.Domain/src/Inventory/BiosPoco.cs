using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory
{
    /// <summary>
    /// BIOS reported by a device.
    /// </summary>
    [Serializable]
    public class BiosPoco : HardwareEntity
    {
        public virtual DateTime Date { get; set; }

        public virtual string Version { get; set; }

        public virtual string Type { get; set; }

        public virtual string AssetTag { get; set; }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && obj is BiosPoco other && Date == other.Date && Version == other.Version && Type == other.Type
                   && AssetTag == other.AssetTag;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
