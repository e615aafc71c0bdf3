/*
 * Dashboard row for an enrolled agent holding its list of TaskPoco tasks.
 */
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Domain.Config.ReadOnly
{
    public class TasksDashboardPoco : AgentEnrolledBasePoco
    {
        public virtual IList<TaskPoco> Tasks { get; set; }
    }
}
