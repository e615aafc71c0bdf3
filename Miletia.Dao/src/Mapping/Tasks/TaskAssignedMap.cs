/*
 * Maps the agent-task assignment rows in wp_task_assigned, keyed by the pair of agent and task and
 * carrying three state flags.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Dao.Mapping.Tasks
{
    internal sealed class TaskAssignedMap : ClassMap<TaskAssignedPoco>
    {
        internal const string suffixe = "task_assigned";

        public TaskAssignedMap()
        {
            Table("wp_task_assigned");

            // CommandResponseMap's two-column reference relies on this key order, Agent_Id then
            // Task_Id.
            this.CompositeId()
                .KeyReference(x => x.Agent, "Agent_Id")
                .KeyReference(x => x.Task, "Task_Id");

            Map(x => x.Waiting);
            Map(x => x.Running);
            Map(x => x.Error);
        }
    }
}
