using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;

namespace Miletia.Dao.Mapping.Tasks.ReadOnly
{
    /// <summary>
    /// Read-only view of the task assignments; an assignment has ended when it is neither waiting
    /// nor running.
    /// </summary>
    internal sealed class TaskAssignedViewMap : ClassMap<TaskAssignedViewPoco>
    {
        public TaskAssignedViewMap()
        {
            ReadOnly();
            Table("wp_task_assigned");
            CompositeId()
                .KeyReference(x => x.Agent, "Agent_Id")
                .KeyReference(x => x.Task, "Task_Id");
            Map(x => x.Agent_Id).Column("Agent_Id").Not.Insert().Not.Update();
            Map(x => x.Task_Id).Column("Task_Id").Not.Insert().Not.Update();
            Map(x => x.Waiting);
            Map(x => x.Running);
            Map(x => x.Error);
            Map(x => x.Ended).Formula("(CASE WHEN Waiting = 0 AND Running = 0 THEN 1 ELSE 0 END)");
        }
    }
}
