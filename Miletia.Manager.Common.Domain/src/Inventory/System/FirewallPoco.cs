/*
 * Holds a device's firewall rules as one string.
 */
using System;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.System
{
    [Serializable]
    public class FirewallPoco : Entity
    {
        public virtual string Rules { get; set; }
    }
}
