using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;

namespace Miletia.Dao.Mapping.Tasks.ReadOnly
{
    /// <summary>
    /// Task assignments with the agent's network view, for the task details grid.
    /// </summary>
    internal sealed class TaskDetailsViewMap : ClassMap<TaskDetailsViewPoco>
    {
        public TaskDetailsViewMap()
        {
            ReadOnly();
            Table("wp_task_assigned");
            CompositeId()
                .KeyReference(x => x.Agent, "Agent_Id")
                .KeyReference(x => x.Task, "Task_Id");
            Map(x => x.Waiting);
            Map(x => x.Running);
            Map(x => x.Error);
            Map(x => x.Ended).Formula("(CASE WHEN Waiting = 0 AND Running = 0 THEN 1 ELSE 0 END)");
        }
    }
}
