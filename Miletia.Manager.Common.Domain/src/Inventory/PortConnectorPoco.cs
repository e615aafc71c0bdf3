using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory
{
    /// <summary>
    /// Port connector reported by a device.
    /// </summary>
    [Serializable]
    public class PortConnectorPoco : HardwareEntity, IEquatable<PortConnectorPoco>
    {
        public virtual string Type { get; set; }

        public virtual string Interface { get; set; }

        public virtual bool Equals(PortConnectorPoco other)
        {
            return Equals((object)other);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && obj is PortConnectorPoco other && Type == other.Type && Interface == other.Interface;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
