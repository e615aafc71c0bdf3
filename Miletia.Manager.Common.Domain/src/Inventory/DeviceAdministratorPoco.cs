using System;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Manager.Common.Domain.Inventory
{
    /// <summary>
    /// A local administrator account reported by a device.
    /// </summary>
    [Serializable]
    public class DeviceAdministratorPoco : Entity
    {
        public virtual string Name { get; set; }

        public virtual string Description { get; set; }

        public virtual DateTime LastLogin { get; set; }

        public virtual string FullName { get; set; }

        public virtual string Membership { get; set; }

        public virtual string Status { get; set; }

        public virtual AgentGroupViewPoco AgentGroupView { get; set; }
    }
}
