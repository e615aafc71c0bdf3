/*
 * Gives a read-only view of the same wp_task_command_response table that CommandResponseMap
 * writes. Task and agent ids are exposed as plain columns and also as references. It declares the
 * indexes that schema generation creates for filtering by start date, state, acknowledgement, task
 * and agent.
 */
using FluentNHibernate.Mapping;
using Miletia.Manager.Common.Domain.Tasks.ReadOnly;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Dao.Mapping.Tasks.ReadOnly
{
    internal sealed class CommandResponseViewMap : ClassMap<CommandResponseViewPoco>
    {
        public CommandResponseViewMap()
        {
            // Marks the entity immutable, so NHibernate never issues updates for view objects it
            // has loaded.
            ReadOnly();

            Table("wp_task_command_response");

            Id(x => x.Id);
            
            SchemaUtils.CustomDateTime(Map(x => x.DateStart)).Index("command_response_dateStart_index");
            SchemaUtils.CustomDateTime(Map(x => x.DateStop));
            Map(x => x.ResponseState).Index("command_response_responseState_index");
            Map(x => x.Persisted);
            Map(x => x.Taken);
            Map(x => x.Count);
            Map(x => x.Ack).Index("command_response_ack_index");
            // ReadOnly is needed on Task_Id and Agent_Id because the Task and Agent references
            // below map the same columns. NHibernate rejects two writable mappings of one column.
            Map(x => x.Task_Id).Index("command_response_task_index").ReadOnly();
            Map(x => x.Agent_Id).Index("command_response_agent_index").ReadOnly();
            SchemaUtils.CustomSerializable(Map(x => x.ResponseValue));
            SchemaUtils.AsJson<CommandResponseResult>(Map(x=>x.Result));

            References(x => x.Task).Column("Task_Id");
            References(x => x.Agent).Column("Agent_Id");
            References(x => x.Command).Column("task_command_Id");
        }
    }
}
