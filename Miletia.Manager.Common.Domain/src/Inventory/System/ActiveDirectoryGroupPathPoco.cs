/*
 * Records an Active Directory group path and whether the agent's group reflects it.
 */
using System;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.Inventory.System
{
    [Serializable]
    public class ActiveDirectoryGroupPathPoco : Entity
    {
        /// <summary>
        /// This attribute keeps the path out of reporting exports.
        /// </summary>
        [NotReportingExportable]
        public virtual String Path { get; set; }
        public virtual bool AgentGroupUpToDate { get; set; }
    }
}
