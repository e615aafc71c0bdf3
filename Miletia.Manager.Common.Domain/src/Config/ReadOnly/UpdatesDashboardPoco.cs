/*
 * Dashboard row for an enrolled agent holding its list of AgentUpdatePoco update records.
 */
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate;

namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
    public class UpdatesDashboardPoco : AgentEnrolledBasePoco
    {
        public virtual IList<AgentUpdatePoco> Updates { get; set; }
    }
}
