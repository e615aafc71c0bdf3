using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config.ReadOnly;

namespace Miletia.Manager.Common.Domain.Inventory
{
    /// <summary>
    /// An application known across all devices, linked to the devices that have it installed.
    /// </summary>
    [Serializable]
    public class ApplicationGlobalPoco : Entity
    {
        public virtual string Publisher { get; set; }

        public virtual string Name { get; set; }

        public virtual string Version { get; set; }

        public virtual string WingetAvailableVersion { get; set; }

        public virtual string WingetAvailablePackageName { get; set; }

        public virtual WingetUpdateStatus WingetAvailableUpdate { get; set; }

        public virtual IList<AgentEnrolledViewPoco> Agents { get; set; }
    }
}
